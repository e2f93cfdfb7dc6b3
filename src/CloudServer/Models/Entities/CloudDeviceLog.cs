/*
 * Holds one device log line for a gym installation: an optional device, the time, a level and the
 * message text.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Device log line mirrored from a gym installation.</summary>
public class CloudDeviceLog : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid InstallationId { get; set; }
    public Guid? DeviceId { get; set; }
    public DateTime At { get; set; }
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
