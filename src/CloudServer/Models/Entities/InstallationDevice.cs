/*
 * Describes one device under an installation, keyed by its own DeviceId string. Installation uses
 * null!, so it is null until loaded. IsOnline starts false, and Status is free text.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A hardware device (gate, reader, ...) reported by an installation.</summary>
public class InstallationDevice : BaseEntity
{
    public Guid InstallationId { get; set; }
    public Installation Installation { get; set; } = null!;
    public string DeviceId { get; set; } = string.Empty;
    public string? DeviceType { get; set; }
    public string? Label { get; set; }
    public string? FirmwareVersion { get; set; }
    public bool IsOnline { get; set; }
    public string? Status { get; set; }
    public DateTime? LastHeartbeatAt { get; set; }
}
