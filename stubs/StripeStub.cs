// Stands for Stripe (api.stripe.com), the billing host StripeService reaches through Stripe.net.
// The program points Stripe.net here with the setting Stripe:ApiBase (env Stripe__ApiBase=http://127.0.0.1:5080).
// It creates Checkout sessions and keeps what it was sent; a session it creates stays open and unpaid, and it
// never sends webhooks: only a caller's own signed POST /cloud-api/stripe/webhook marks an invoice paid.
using System.Collections.Concurrent;

public static class StripeStub
{
    private static readonly ConcurrentDictionary<string, Dictionary<string, object?>> Sessions = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/checkout/sessions", async (HttpRequest request) =>
        {
            if (!Authorized(request)) return NoKey();
            var form = await request.ReadFormAsync();
            var id = "cs_test_" + Guid.NewGuid().ToString("N");
            var session = new Dictionary<string, object?>
            {
                ["id"] = id,
                ["object"] = "checkout.session",
                ["mode"] = form["mode"].ToString(),
                ["status"] = "open",
                ["payment_status"] = "unpaid",
                ["url"] = $"{request.Scheme}://{request.Host}/stripe/checkout/{id}",
                ["success_url"] = form["success_url"].ToString(),
                ["cancel_url"] = form["cancel_url"].ToString(),
                ["customer_email"] = form["customer_email"].ToString(),
                ["currency"] = form["line_items[0][price_data][currency]"].ToString(),
                ["amount_total"] = long.TryParse(form["line_items[0][price_data][unit_amount]"], out var amount) ? amount : 0,
                ["metadata"] = form.Where(f => f.Key.StartsWith("metadata[")).ToDictionary(f => f.Key[9..^1], f => f.Value.ToString()),
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            Sessions[id] = session;
            return Results.Json(session);
        });

        app.MapGet("/v1/checkout/sessions/{id}", (HttpRequest request, string id) =>
            !Authorized(request) ? NoKey()
            : Sessions.TryGetValue(id, out var session) ? Results.Json(session)
            : Results.Json(Error("invalid_request_error", $"No such checkout.session: '{id}'"), statusCode: 404));

        // The hosted page a payer would open: here it only says the session stays unpaid.
        app.MapGet("/stripe/checkout/{id}", (string id) => Sessions.ContainsKey(id)
            ? Results.Text($"Stripe stand-in: checkout session {id} is open and stays unpaid.")
            : Results.NotFound());
    }

    private static bool Authorized(HttpRequest request) =>
        request.Headers.Authorization.ToString().StartsWith("Bearer sk_", StringComparison.Ordinal);

    private static IResult NoKey() => Results.Json(Error("invalid_request_error", "Invalid API Key provided"), statusCode: 401);

    private static object Error(string type, string message) => new { error = new { type, message } };
}
