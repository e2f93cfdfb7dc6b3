// Stand-in for GymServer, the gym's on-site server. Its demo tools: GET /api/demo/stats and POST /api/demo/reset,
// which the cloud's DemoProxyController (/cloud-api/demo/*) forwards to with the X-Internal-Service-Key header.
// The key both sides share is DEMO_INTERNAL_KEY; a call without it is refused (401), as GymServer refuses it.
public static class GymServerStub
{
    private static readonly object Gate = new();
    private static int _resets;
    private static DateTime? _lastResetAt;

    public static void Map(WebApplication app)
    {
        var key = app.Configuration["DEMO_INTERNAL_KEY"];
        var demo = app.MapGroup("/api/demo").AddEndpointFilter(async (context, next) =>
            !string.IsNullOrEmpty(key) && context.HttpContext.Request.Headers["X-Internal-Service-Key"] == key
                ? await next(context)
                : Results.Json(new { message = "Invalid internal service key" }, statusCode: 401));

        demo.MapGet("/stats", () => { lock (Gate) return Results.Ok(Stats()); });
        demo.MapPost("/reset", () =>
        {
            lock (Gate)
            {
                _resets++;
                _lastResetAt = DateTime.UtcNow;
                return Results.Ok(new { message = "Demo data reset", stats = Stats() });
            }
        });
    }

    // The demo data set is seeded the same on every reset.
    private static object Stats() => new
    {
        members = 40, activeMemberships = 32, checkInsToday = 12, products = 15,
        resets = _resets, lastResetAt = _lastResetAt
    };
}
