using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>One service/maintenance record of a piece of equipment, optionally posted as an expense.</summary>
public class TenantMaintenanceEvent : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid EquipmentId { get; set; }
    public string Notes { get; set; } = string.Empty;
    public string ResultStatus { get; set; } = string.Empty;
    public decimal Cost { get; set; }
    public DateTime? NextServiceAt { get; set; }
    public Guid? ExpenseId { get; set; }
    public Guid OperatorId { get; set; }
    public string RequestHash { get; set; } = string.Empty;
}
