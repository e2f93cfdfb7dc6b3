/*
 * Keeps a member's opt-in flag with a phone snapshot, evidence text and the id of the recording
 * user. Version is an int that starts at zero.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's communication (WhatsApp) consent, one row per member.</summary>
public class TenantCommunicationConsent : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid MemberId { get; set; }
    public bool WhatsAppOptIn { get; set; }
    public string? PhoneSnapshot { get; set; }
    public string? Evidence { get; set; }
    public Guid RecordedBy { get; set; }
    public int Version { get; set; }
}
