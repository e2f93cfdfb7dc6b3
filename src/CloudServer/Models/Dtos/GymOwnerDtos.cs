/*
 * Bodies for the gym owner's portal: a dashboard of counts, the current subscription with its plan
 * limits and feature flags, invoices and receipts, a billing checkout that needs success and
 * cancel URLs, and manual payment requests with proof of payment. The portal also covers the
 * synced cloud member mirror and edits to it, attendance and access logs, notifications, and
 * per-user feature permissions. Validation attributes mark the few fields that write requests must
 * carry.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Models.Dtos;

// ── Dashboard and billing ──

public class OwnerDashboardDto
{
    public string GymName { get; set; } = string.Empty;
    public int Branches { get; set; }
    public int Installations { get; set; }
    /// <summary>
    /// The online counts sit beside the totals for installations and devices.
    /// </summary>
    public int InstallationsOnline { get; set; }
    public int Members { get; set; }
    public int DevicesTotal { get; set; }
    public int DevicesOnline { get; set; }
    /// <summary>
    /// Both subscription fields are nullable, so a gym without a subscription can still be shown.
    /// </summary>
    public DateTime? SubscriptionEndsAt { get; set; }
    public string? SubscriptionStatus { get; set; }
    public int UnreadNotifications { get; set; }
}

public class OwnerSubscriptionDto
{
    public Guid? SubscriptionId { get; set; }
    public string? PlanCode { get; set; }
    public string? PlanName { get; set; }
    public DateTime? StartsAt { get; set; }
    public DateTime? EndsAt { get; set; }
    public string? Status { get; set; }
    public decimal Amount { get; set; }
    public string? Currency { get; set; }
    /// <summary>
    /// Tells the client whether Stripe is set up on the server.
    /// </summary>
    public bool IsStripeConfigured { get; set; }
    /// <summary>
    /// The plan limits are repeated here as flat fields rather than as a PlanLimitsDto.
    /// </summary>
    public int MaxBranches { get; set; }
    public int MaxInstallations { get; set; }
    public int MaxMembers { get; set; }
    public int MaxDevices { get; set; }
    public int MaxOwnerUsers { get; set; }
    public List<string> FeatureFlags { get; set; } = new();
}

public class InvoiceDto
{
    public Guid Id { get; set; }
    public Guid GymId { get; set; }
    public Guid? SubscriptionId { get; set; }
    public string Number { get; set; } = string.Empty;
    public DateTime IssuedAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Notes { get; set; }
    /// <summary>
    /// StripeSessionId and PaymentSource are nullable, so an invoice need not come from a Stripe
    /// session.
    /// </summary>
    public string? StripeSessionId { get; set; }
    public string? PaymentSource { get; set; }
}

public class InvoiceReceiptDto
{
    /// <summary>
    /// Flattened for display: names instead of ids, with no GymId or SubscriptionId.
    /// </summary>
    public string Number { get; set; } = string.Empty;
    public string GymName { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public DateTime IssuedAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? PaymentSource { get; set; }
}

public class BillingCheckoutRequest
{
    /// <summary>
    /// SubscriptionId is non-nullable, so an omitted id arrives as Guid.Empty. The two URLs are
    /// Required and fail model validation if they are missing.
    /// </summary>
    public Guid SubscriptionId { get; set; }
    [Required] public string SuccessUrl { get; set; } = string.Empty;
    [Required] public string CancelUrl { get; set; } = string.Empty;
}

// ── Manual payment requests (proof of payment) ──

public class PaymentRequestDto
{
    public Guid Id { get; set; }
    public Guid GymId { get; set; }
    public Guid? InvoiceId { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string? ReferenceNumber { get; set; }
    public string? ProofUrl { get; set; }
    public string? ProofFileName { get; set; }
    public string? Notes { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? ReviewNotes { get; set; }
    public string? PaymentSource { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ReviewedAt { get; set; }
}

public class PaymentRequestSubmitDto
{
    public Guid? InvoiceId { get; set; }
    /// <summary>
    /// Rejects zero and negative amounts during model validation. For example, 0.00 fails and 0.01
    /// passes.
    /// </summary>
    [Range(0.01, double.MaxValue)] public decimal Amount { get; set; }
    [Required] public string Currency { get; set; } = string.Empty;
    [Required] public string Method { get; set; } = string.Empty;
    public string? ReferenceNumber { get; set; }
    /// <summary>
    /// Proof may be given as a URL, a file name and a content type. All of these are optional, as
    /// is the reference number.
    /// </summary>
    public string? ProofUrl { get; set; }
    public string? ProofFileName { get; set; }
    public string? ProofContentType { get; set; }
    public string? Notes { get; set; }
}

// ── Cloud members (the synced mirror) ──

public class CloudMemberDto
{
    public Guid Id { get; set; }
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? InstallationId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public string? Status { get; set; }
    public DateTime? BirthDay { get; set; }
    /// <summary>
    /// Nullable, for members that have not synced yet.
    /// </summary>
    public DateTime? LastSyncAt { get; set; }
}

public class CloudMemberEditDto
{
    /// <summary>
    /// FullName is the only required field. The rest may be null.
    /// </summary>
    [Required] public string FullName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public string? Status { get; set; }
    public DateTime? BirthDay { get; set; }
}

// ── Logs and notifications ──

public class AttendanceLogDto
{
    public Guid Id { get; set; }
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? MemberId { get; set; }
    public DateTime At { get; set; }
    public string? Direction { get; set; }
    public string? Source { get; set; }
}

public class AccessLogDto
{
    public Guid Id { get; set; }
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? MemberId { get; set; }
    public Guid? GateId { get; set; }
    public DateTime At { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public string? Reason { get; set; }
}

public class NotificationDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Kind and Severity are free strings rather than enums.
    /// </summary>
    public string Kind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Body { get; set; }
    public string Severity { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; }
}

// ── Staff feature permissions ──

public class UserFeaturePermissionDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Feature { get; set; } = string.Empty;
    public DateTime GrantedAt { get; set; }
    /// <summary>
    /// Nullable, so a grant can have no recorded granting user.
    /// </summary>
    public Guid? GrantedByUserId { get; set; }
}

public class SetUserFeaturePermissionsRequest
{
    /// <summary>
    /// Nullable, so a request can send null, which arrives differently from an empty list.
    /// </summary>
    public List<string>? Features { get; set; }
}
