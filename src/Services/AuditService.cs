/*
 * Writes one audit row per call. It takes the actor, scope, gym and branch from the current user,
 * stores optional before and after snapshots as JSON along with the client IP, and saves at once.
 * Because it calls SaveChangesAsync, any other pending changes tracked by the same CloudDb
 * instance are saved too.
 */
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace CloudServer.Services;

public class AuditService : IAuditService
{
    private readonly CloudDb _db;
    private readonly IHttpContextAccessor _http;

    public AuditService(CloudDb db, IHttpContextAccessor http) { _db = db; _http = http; }

    public async Task Log(string action, string? target = null, Guid? targetId = null,
        object? before = null, object? after = null,
        Guid? gymIdOverride = null, Guid? branchIdOverride = null)
    {
        var e = new AuditLog
        {
            ActorUserId = CurrentUser.GetUserId(),
            ActorScope = CurrentUser.GetScope() ?? "anonymous",
            GymId = gymIdOverride   ?? CurrentUser.GetGymId(),
            BranchId = branchIdOverride ?? CurrentUser.GetBranchId(),
            Action = action, Target = target, TargetId = targetId,
            BeforeJson = before  == null ? null : JsonConvert.SerializeObject(before),
            AfterJson  = after   == null ? null : JsonConvert.SerializeObject(after),
            Ip = _http.HttpContext?.Connection.RemoteIpAddress?.ToString()
        };
        _db.AuditLogs.Add(e);
        await _db.SaveChangesAsync();
    }
}
