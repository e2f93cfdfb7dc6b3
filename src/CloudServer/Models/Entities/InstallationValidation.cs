/*
 * Logs one validation attempt. ValidatedAt defaults to the UTC time at construction, ClientClock
 * keeps the client's time as a string, and Outcome is required free text.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>One license validation call made by an installation.</summary>
public class InstallationValidation : BaseEntity
{
    public Guid InstallationId { get; set; }
    public Installation? Installation { get; set; }
    public DateTime ValidatedAt { get; set; } = DateTime.UtcNow;
    public string? ClientClock { get; set; }
    public string? ClientIp { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
}
