/*
 * Declares the audit log call: an action with optional target, before and after snapshots, and gym
 * or branch.
 */
namespace CloudServer.Services;

public interface IAuditService
{
    Task Log(string action, string? target = null, Guid? targetId = null,
        object? before = null, object? after = null,
        Guid? gymId = null, Guid? branchIdOverride = null);
}
