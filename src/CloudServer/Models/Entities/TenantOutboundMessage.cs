/*
 * Queues one WhatsApp template message for a gym, keeping the template name, a body snapshot,
 * language, parameters JSON and phone snapshot, then tracking status, provider ids and timestamps.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A queued outbound WhatsApp message to a member.</summary>
public class TenantOutboundMessage : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? MemberId { get; set; }
    public Guid OperatorId { get; set; }
    public Guid? TemplateId { get; set; }
    public string TemplateName { get; set; } = string.Empty;
    public string TemplateBodySnapshot { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
    public string ParametersJson { get; set; } = string.Empty;
    public string PhoneSnapshot { get; set; } = string.Empty;
    public int ConsentVersion { get; set; }
    public string SenderPhoneId { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "Queued"; StatusReason, ProviderMessageId and ProviderUpdatedAt are nullable and
    /// stay null until set.
    /// </summary>
    public string Status { get; set; } = "Queued";
    public string? StatusReason { get; set; }
    public string? ProviderMessageId { get; set; }
    public DateTime? ProviderUpdatedAt { get; set; }
    public DateTime? DispatchStartedAt { get; set; }
    public string RequestHash { get; set; } = string.Empty;
}
