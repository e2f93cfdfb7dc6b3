/*
 * Stores the receipt amount, the percentage and policy version used, and the resulting Amount for
 * one payment. Kind is a plain string defaulting to Earned, and Currency defaults to IQD.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A trainer commission accrued on (or reversed for) a training-package receipt.</summary>
public class TenantCommissionEntry : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? TrainerId { get; set; }
    public Guid PaymentId { get; set; }
    public string Kind { get; set; } = "Earned";
    public decimal ReceiptAmount { get; set; }
    public decimal Percentage { get; set; }
    public int PolicyVersion { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "IQD";
}
