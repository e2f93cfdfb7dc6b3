/*
 * Stores one status callback from the WhatsApp provider, identified by an EventHash, with sender
 * phone id, provider message id, recipient, status text and provider timestamp.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A delivery status callback received from the WhatsApp provider.</summary>
public class WhatsAppStatusEvent : BaseEntity
{
    public string EventHash { get; set; } = string.Empty;
    public string SenderPhoneId { get; set; } = string.Empty;
    public string ProviderMessageId { get; set; } = string.Empty;
    public string RecipientId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime ProviderTimestamp { get; set; }
}
