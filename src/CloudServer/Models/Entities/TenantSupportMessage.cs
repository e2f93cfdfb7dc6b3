using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>One message on a support ticket, from the gym or from the platform.</summary>
public class TenantSupportMessage : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid TicketId { get; set; }
    public Guid ActorId { get; set; }
    public string Body { get; set; } = string.Empty;
    public bool FromPlatform { get; set; }
    public string RequestHash { get; set; } = string.Empty;
}
