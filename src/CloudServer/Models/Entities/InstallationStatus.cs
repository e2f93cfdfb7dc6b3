namespace CloudServer.Models.Entities;

/// <summary>
/// Lifecycle states. Active is zero and therefore the default.
/// </summary>
public enum InstallationStatus
{
    Active = 0,
    Suspended = 1,
    Revoked = 2,
}
