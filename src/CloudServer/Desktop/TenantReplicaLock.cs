/*
 * Serializes write requests for one gym through a PostgreSQL session advisory lock, held on the
 * request's CloudDb connection until the handler finishes. Middleware picks authenticated
 * non-GET/HEAD/OPTIONS requests under /cloud-api, skipping the desktop sync, conflicts, transfer
 * and activate paths, and resolves the gym before calling Acquire. Acquire returns null, and no
 * lock is taken, for non-Npgsql providers or gyms with neither receipt ranges nor replica config.
 * Disposal unlocks, then closes the connection only if Acquire opened it.
 */
using System.Data;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using CloudServer.Data;

namespace CloudServer.Desktop;

public sealed class TenantReplicaLock : IAsyncDisposable
{
    private readonly NpgsqlConnection heldConnection;
    private readonly Guid heldGym;
    /// <summary>
    /// True when Acquire opened the connection; a connection the caller already had open is left
    /// open on dispose.
    /// </summary>
    private readonly bool ownsHeldConnection;

    public TenantReplicaLock(NpgsqlConnection connection, Guid gym, bool ownsConnection)
    {
        heldConnection=connection;
        heldGym=gym;
        ownsHeldConnection=ownsConnection;
    }

    public static async Task<TenantReplicaLock?> Acquire(
        CloudDb db,Guid gym,CancellationToken ct,bool allowReconciliation=false)
    {
        if(!db.Database.IsNpgsql())return null;
        var c=(NpgsqlConnection)db.Database.GetDbConnection();
        var owns=c.State!=ConnectionState.Open;
        if(owns)await c.OpenAsync(ct);
        await using var enabled=new NpgsqlCommand(
            """
            SELECT EXISTS(SELECT 1 FROM cloud."DesktopReceiptRanges" WHERE "GymId"=@gym)
                OR EXISTS(SELECT 1 FROM cloud."DesktopReplicaConfig" WHERE "GymId"=@gym)
            """,
            c);
        enabled.Parameters.AddWithValue("gym",gym);
        var has=(bool)(await enabled.ExecuteScalarAsync(ct))!;
        // Closes only a connection this method opened, so a caller's open connection is not
        // disturbed.
        if(!has){if(owns)await c.CloseAsync();return null;}
        TenantReplicaLock? guard=null;
        try{
            // pg_advisory_lock waits until no other session holds this key; the key text must stay
            // identical to the one in DisposeAsync or the unlock misses.
            await using var take=new NpgsqlCommand(
                "SELECT pg_advisory_lock(hashtextextended('desktop-journal:'||@gym::text,0))",
                c);
            take.Parameters.AddWithValue("gym",gym);
            await take.ExecuteNonQueryAsync(ct);
            // Built right after the lock is taken so the catch below can release it.
            guard=new(c,gym,owns);
            // Unfinished reconciliation intents reject the write with 423 unless the caller passes
            // allowReconciliation.
            if(!allowReconciliation){
                await using var pending=new NpgsqlCommand(
                    """
                    SELECT EXISTS(SELECT 1 FROM cloud."DesktopReconciliationIntents"
                    WHERE "GymId"=@gym AND "CompletedAt" IS NULL)
                    """,c);
                pending.Parameters.AddWithValue("gym",gym);
                if(await pending.ExecuteScalarAsync(ct) is true)
                    throw new OfflineRequestException(423,
                        "تُستكمل تسوية مالية معتمدة. البيانات متاحة للعرض؛ شغّل المزامنة لاستكمالها قبل الحفظ.",
                        "offline_request_rejected");
            }
            return guard;
        }catch{
            // Disposing the guard both unlocks and closes an owned connection; without a guard
            // only the close is needed.
            if(guard is not null)await guard.DisposeAsync();
            else if(owns)await c.CloseAsync();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        try{
            // The unlock is skipped on a closed connection, and the finally still closes an owned
            // connection if the unlock throws.
            if(heldConnection.State==ConnectionState.Open){
                await using var release=new NpgsqlCommand(
                    "SELECT pg_advisory_unlock(hashtextextended('desktop-journal:'||@gym::text,0))",
                    heldConnection);
                release.Parameters.AddWithValue("gym",heldGym);
                await release.ExecuteNonQueryAsync();
            }
        }finally{
            if(ownsHeldConnection)await heldConnection.CloseAsync();
        }
    }

    public static async Task Middleware(HttpContext context,RequestDelegate next)
    {
        if(context.Request.Path.StartsWithSegments("/cloud-api/desktop/sync")||
           context.Request.Path.StartsWithSegments("/cloud-api/desktop/conflicts")||
           context.Request.Path.StartsWithSegments("/cloud-api/desktop/transfer")||
           context.Request.Path.StartsWithSegments("/cloud-api/desktop/activate")||
           !context.Request.Path.StartsWithSegments("/cloud-api")||
           HttpMethods.IsGet(context.Request.Method)||
           HttpMethods.IsHead(context.Request.Method)||
           HttpMethods.IsOptions(context.Request.Method)||
           context.User.Identity?.IsAuthenticated!=true){
            await next(context);return;
        }
        // The gym_id claim wins; the X-Gym-Id header is read only when there is no claim and the
        // user is SuperAdmin.
        var gym=Guid.TryParse(context.User.FindFirstValue("gym_id"),out var parsed)
            ?parsed:(Guid?)null;
        if(gym is null&&context.User.IsInRole("SuperAdmin")&&
           Guid.TryParse((string?)context.Request.Headers["X-Gym-Id"],out var selected))gym=selected;
        // Without a gym there is nothing to lock, so the request continues unguarded.
        if(gym is null){await next(context);return;}
        var db=context.RequestServices.GetRequiredService<CloudDb>();
        try{
            // Held across next, so the lock covers the whole downstream handler and is released
            // when this block exits.
            await using var guard=await Acquire(
                db,gym.Value,context.RequestAborted);
            var state=context.RequestServices.GetService<DesktopState>();
            var status=state?.Status(DateTime.UtcNow);
            // DesktopState is optional; when it is not registered, no write-status check runs.
            if(status is not null&&!status.CanWrite){
                context.Response.StatusCode=StatusCodes.Status423Locked;
                await context.Response.WriteAsJsonAsync(new{Message=status.Reason});
                return;
            }
            await next(context);
        }catch(OfflineRequestException error){
            context.Response.StatusCode=error.Status;
            await context.Response.WriteAsJsonAsync(new{error.Message});
        }
    }
}
