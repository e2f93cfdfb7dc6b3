// Stand-in for GymServer, the gym's on-site server. Its demo tools: GET /api/demo/stats and POST /api/demo/reset,
// which the cloud's DemoProxyController (/cloud-api/demo/*) forwards to with the X-Internal-Service-Key header.
// The key both sides share is DEMO_INTERNAL_KEY; a call without it is refused (401), as GymServer refuses it.
// Its member identity: GET /api/Auth/cloud-identity, which the cloud's member exchange (/cloud-api/member/auth/exchange,
// reached through GYM_SERVER_URL) calls with the member's local session token as bearer; it answers the member that
// session belongs to ({ id, fullName }), and 401 for a token it did not issue. A member signs in to the gym (a local
// session) through POST /gymserver-stub/member-sessions { memberId, fullName? }, which answers { token }.
public static class GymServerStub
{
    private static readonly object Gate = new();
    private static int _resets;
    private static DateTime? _lastResetAt;

    public sealed record MemberSession(Guid MemberId, string? FullName);
    private static readonly Dictionary<string, MemberSession> Sessions = [];

    public static void Map(WebApplication app)
    {
        app.MapPost("/gymserver-stub/member-sessions", (MemberSession session) =>
        {
            if (session.MemberId == Guid.Empty) return Results.BadRequest(new { message = "memberId is required" });
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
            lock (Gate) Sessions[token] = session;
            return Results.Ok(new { token });
        });
        app.MapGet("/api/Auth/cloud-identity", (HttpContext c) =>
        {
            var bearer = c.Request.Headers.Authorization.ToString();
            MemberSession? session = null;
            lock (Gate)
                if (bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) Sessions.TryGetValue(bearer[7..].Trim(), out session);
            return session is null
                ? Results.Json(new { message = "Invalid or expired session" }, statusCode: 401)
                : Results.Ok(new { id = session.MemberId, fullName = session.FullName });
        });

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
