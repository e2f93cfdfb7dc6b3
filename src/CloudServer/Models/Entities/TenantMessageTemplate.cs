using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>An approved WhatsApp message template of a gym, synced from the provider.</summary>
public class TenantMessageTemplate : BaseEntity
{
    public Guid GymId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
    public string? ProviderTemplateId { get; set; }
    public string Body { get; set; } = string.Empty;
    public int ParameterCount { get; set; }
    public DateTime SyncedAt { get; set; }

    public Gym? Gym { get; set; }
}
