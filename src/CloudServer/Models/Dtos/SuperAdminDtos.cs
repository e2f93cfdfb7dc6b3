/*
 * Defines the request and response shapes for platform administration: dashboard counters and
 * relay status, gyms and their branches, owner users and feature grants, plans, subscriptions,
 * activation codes, installations and their devices, validation and license history, audit rows,
 * payment review, network access pricing and public gym self-registration. The classes hold data
 * only and none has methods. Some write shapes reuse others by inheritance (GymUpdateDto extends
 * GymCreateDto, PlanCreateDto extends PlanUpdateDto, GymAccessPricingDto extends
 * GymAccessPricingWriteDto), so a field added to a base appears in both. [Required] and
 * [EmailAddress] mark the fields that data-annotation validation checks. Any other field takes its
 * property default when a caller omits it.
 */
using System.ComponentModel.DataAnnotations;
using CloudServer.Models.Common;
using CloudServer.Models.Entities;

namespace CloudServer.Models.Dtos;

// ── Dashboard and operations ──

public class SuperAdminDashboardDto
{
    /// <summary>
    /// Plain counters. The names give the time windows (today, 30 days, 24 hours), because the DTO
    /// holds no dates to say which period was counted.
    /// </summary>
    public int GymsTotal { get; set; }
    public int GymsActive { get; set; }
    public int InstallationsTotal { get; set; }
    public int InstallationsOnlineToday { get; set; }
    public int InstallationsNotSynced30d { get; set; }
    public int SubscriptionsExpiringIn30d { get; set; }
    public int FailedActivationAttempts24h { get; set; }
    public int RiskAlertsOpen { get; set; }
}

public class PlatformOperationsDto
{
    /// <summary>
    /// Initialized so that a new instance serializes with a summary object rather than null.
    /// </summary>
    public PlatformOperationsSummaryDto Summary { get; set; } = new();
}

public class PlatformOperationsSummaryDto
{
    public bool RelayReachable { get; set; }
    public bool ProtectedActionsEnabled { get; set; }
    /// <summary>
    /// The three status fields are free text that default to empty rather than null. Only Message
    /// may be null.
    /// </summary>
    public string FailedItemsStatus { get; set; } = string.Empty;
    public string PendingItemsStatus { get; set; } = string.Empty;
    public string AlignmentStatus { get; set; } = string.Empty;
    public bool RequiresDesktopAction { get; set; }
    public string? Message { get; set; }
}

// ── Gyms ──

public class GymDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? LegalName { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// The active plan and subscription fields are all nullable, so a gym with no active
    /// subscription can still be represented.
    /// </summary>
    public Guid? ActivePlanId { get; set; }
    public string? ActivePlanCode { get; set; }
    public DateTime? ActiveSubscriptionEndsAt { get; set; }
    public string? ActiveSubscriptionStatus { get; set; }
    /// <summary>
    /// Text here, while GymCreateDto takes the GymType enum, so readers get a name and writers send
    /// an enum value.
    /// </summary>
    public string GymType { get; set; } = string.Empty;
    public string? GymCode { get; set; }
    public string RegistrationSource { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public int MemberCount { get; set; }
    public int BranchCount { get; set; }
    public int DaysSinceRegistration { get; set; }
}

public class GymCreateDto
{
    /// <summary>
    /// [Required] rejects an empty string by default, so the string.Empty initializer does not let
    /// a missing name pass validation.
    /// </summary>
    [Required] public string Name { get; set; } = string.Empty;
    public string? LegalName { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? Notes { get; set; }
    public Guid? ActivePlanId { get; set; }
    /// <summary>
    /// A non-nullable enum with no [Required]. An omitted value binds to default(GymType) and is
    /// not an error.
    /// </summary>
    public GymType GymType { get; set; }
}

public class GymUpdateDto : GymCreateDto
{
    /// <summary>
    /// Defaults to true, so an update body that omits IsActive arrives as active rather than
    /// inactive.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public class GymApproveDto
{
    public Guid? PlanId { get; set; }
}

public class GymRejectDto
{
    public string? Reason { get; set; }
}

public class GymProvisionDto
{
    /// <summary>
    /// [Required] on these nested objects fails only on an explicit null. When the JSON omits the
    /// property, the initializers supply an instance.
    /// </summary>
    [Required] public GymCreateDto Gym { get; set; } = new();
    [Required] public CreateOwnerUserRequest Owner { get; set; } = new();
    /// <summary>
    /// Neither field carries [Required]. An omitted PlanId arrives as Guid.Empty and an omitted
    /// EndsAt as DateTime.MinValue.
    /// </summary>
    public Guid PlanId { get; set; }
    public DateTime EndsAt { get; set; }
    public Guid? SourceRequestId { get; set; }
    /// <summary>
    /// Both are optional and independent in this shape. Nothing here forces them to be set
    /// together.
    /// </summary>
    public int? SourceRequestVersion { get; set; }
}

public class GymProvisionResultDto
{
    /// <summary>
    /// Each part starts as an empty instance, so the result serializes no null part unless one is
    /// assigned null.
    /// </summary>
    public GymDto Gym { get; set; } = new();
    public OwnerUserDto Owner { get; set; } = new();
    public SubscriptionDto Subscription { get; set; } = new();
}

// ── Branches ──

public class BranchDto
{
    public Guid Id { get; set; }
    public Guid GymId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class BranchCreateDto
{
    /// <summary>
    /// GymId travels in the body without [Required], so an omitted value arrives as Guid.Empty.
    /// BranchUpdateDto has no GymId, so an update body cannot name a different gym.
    /// </summary>
    public Guid GymId { get; set; }
    [Required] public string Name { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? Phone { get; set; }
}

public class BranchUpdateDto
{
    [Required] public string Name { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? Phone { get; set; }
    /// <summary>
    /// Same true default as GymUpdateDto.IsActive.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

// ── Owner users ──

public class OwnerUserUpdateDto
{
    [Required] public string FullName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// A role name as free text, such as one of CloudRoles.GymScoped. This shape requires only that
    /// it is non-empty and does not limit it to that list.
    /// </summary>
    [Required] public string Role { get; set; } = string.Empty;
    public Guid? BranchId { get; set; }
    public bool IsActive { get; set; } = true;
}

public class AdminUserFeaturePermissionDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid GymId { get; set; }
    public string Feature { get; set; } = string.Empty;
    public DateTime GrantedAt { get; set; }
    public Guid? GrantedByUserId { get; set; }
}

public class AdminSetUserFeaturePermissionsRequest
{
    /// <summary>
    /// Nullable, so an absent list arrives as null and an empty list arrives with no items.
    /// </summary>
    public List<string>? Features { get; set; }
}

// ── Plans ──

public class PlanDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int MaxBranches { get; set; }
    public int MaxInstallations { get; set; }
    public int MaxMembers { get; set; }
    public int MaxDevices { get; set; }
    public int MaxOwnerUsers { get; set; }
    /// <summary>
    /// Feature names as a list here, whereas PublicPlanDto.FeatureFlagsJson carries them as raw
    /// JSON array text.
    /// </summary>
    public List<string> Features { get; set; } = new();
    public decimal AnnualPrice { get; set; }
    public string Currency { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public class PlanUpdateDto
{
    [Required] public string Name { get; set; } = string.Empty;
    public int MaxBranches { get; set; }
    public int MaxInstallations { get; set; }
    public int MaxMembers { get; set; }
    public int MaxDevices { get; set; }
    public int MaxOwnerUsers { get; set; }
    public List<string> Features { get; set; } = new();
    public decimal AnnualPrice { get; set; }
    /// <summary>
    /// Plans default to USD while SubscriptionCreateDto defaults to IQD, so an omitted currency
    /// differs between the two shapes.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public bool IsActive { get; set; } = true;
}

public class PlanCreateDto : PlanUpdateDto
{
    /// <summary>
    /// Code exists only on the create shape. PlanUpdateDto has no Code, so an update body cannot
    /// change a plan's code.
    /// </summary>
    [Required] public string Code { get; set; } = string.Empty;
}

public class PublicPlanDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Description appears only on this public view. PlanDto and the write shapes have no such
    /// field.
    /// </summary>
    public string? Description { get; set; }
    public decimal AnnualPrice { get; set; }
    public string Currency { get; set; } = string.Empty;
    public int MaxBranches { get; set; }
    public int MaxInstallations { get; set; }
    public int MaxMembers { get; set; }
    public int MaxDevices { get; set; }
    public int MaxOwnerUsers { get; set; }
    /// <summary>
    /// JSON array text, not a list. It defaults to an empty array, so a new instance never holds
    /// null.
    /// </summary>
    public string FeatureFlagsJson { get; set; } = "[]";
}

// ── Subscriptions ──

public class SubscriptionDto
{
    public Guid Id { get; set; }
    public Guid GymId { get; set; }
    public Guid PlanId { get; set; }
    public string PlanCode { get; set; } = string.Empty;
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? SuspensionReason { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public bool IsTrial { get; set; }
}

public class SubscriptionCreateDto
{
    public Guid GymId { get; set; }
    public Guid PlanId { get; set; }
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "IQD";
}

public class SubscriptionRenewDto
{
    /// <summary>
    /// An absolute end date, not a length of time. Unlike SubscriptionCreateDto, the renew body
    /// carries no currency.
    /// </summary>
    public DateTime NewEndsAt { get; set; }
    public decimal Amount { get; set; }
}

public class SubscriptionSuspendDto
{
    public string? Reason { get; set; }
}

// ── Activation codes and installations ──

public class ActivationCodeDto
{
    public Guid Id { get; set; }
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a code may have no expiry date.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public bool IsRevoked { get; set; }
    public Guid? UsedByInstallationId { get; set; }
    public DateTime? UsedAt { get; set; }
    public bool AllowRebind { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class ActivationCodeCreateDto
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    /// <summary>
    /// The request carries only gym, branch, expiry and the rebind flag. The code text, the creator
    /// and the use fields of ActivationCode are not part of it.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public bool AllowRebind { get; set; }
}

public class InstallationDto
{
    public Guid Id { get; set; }
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? PlanId { get; set; }
    public string MachineFingerprintHash { get; set; } = string.Empty;
    public string? AppVersion { get; set; }
    public string? OsInfo { get; set; }
    public string? Hostname { get; set; }
    public string? Label { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// ActivatedAt and ExpiresAt always carry a value, while LastSeenAt and LastSyncAt may be null.
    /// </summary>
    public DateTime ActivatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public DateTime? LastSyncAt { get; set; }
}

public class InstallationDeviceDto
{
    public Guid Id { get; set; }
    public Guid InstallationId { get; set; }
    public string? DeviceType { get; set; }
    /// <summary>
    /// A string here, while CloudDeviceLog.DeviceId is a nullable Guid.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;
    public string? Label { get; set; }
    public string? FirmwareVersion { get; set; }
    public bool IsOnline { get; set; }
    public string? Status { get; set; }
    public DateTime? LastHeartbeatAt { get; set; }
}

public class ValidationHistoryDto
{
    public Guid Id { get; set; }
    public Guid InstallationId { get; set; }
    public DateTime ValidatedAt { get; set; }
    public string? ClientIp { get; set; }
    /// <summary>
    /// Kept as text rather than a DateTime, so the client time is shown as reported, with no
    /// parsing.
    /// </summary>
    public string? ClientClock { get; set; }
    public string Outcome { get; set; } = string.Empty;
}

public class LicenseEventDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Both are nullable, so an event need not name an installation or a gym.
    /// </summary>
    public Guid? InstallationId { get; set; }
    public Guid? GymId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public Guid? ActorUserId { get; set; }
    public DateTime OccurredAt { get; set; }
}

public class AuditLogDto
{
    public Guid Id { get; set; }
    public Guid? ActorUserId { get; set; }
    public string? ActorScope { get; set; }
    public Guid? GymId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? Target { get; set; }
    public Guid? TargetId { get; set; }
    public string? Ip { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Before and after snapshots as JSON text, passed through without a typed shape.
    /// </summary>
    public string? BeforeJson { get; set; }
    public string? AfterJson { get; set; }
}

// ── Manual payment requests ──

/// <summary>A gym's payment request as the platform reviews it: the owner's view plus the gym and the reviewer.</summary>
public class AdminPaymentRequestDto : PaymentRequestDto
{
    public string GymName { get; set; } = string.Empty;
    public Guid? ReviewedByUserId { get; set; }
}

public class PaymentRequestReviewDto
{
    /// <summary>
    /// One body covers both outcomes: true approves and false rejects. Notes is optional for
    /// either.
    /// </summary>
    public bool Approve { get; set; }
    public string? Notes { get; set; }
}

// ── Network access pricing ──

public class GymAccessPricingWriteDto
{
    /// <summary>
    /// CreditsPerEntry is the only required credit amount. The peak bounds are plain strings,
    /// stored alongside an optional Timezone.
    /// </summary>
    public long CreditsPerEntry { get; set; }
    public long? PeakCreditsPerEntry { get; set; }
    public string? PeakStartLocal { get; set; }
    public string? PeakEndLocal { get; set; }
    public long? DayPassCredits { get; set; }
    /// <summary>
    /// Defaults to false here, while CloudGymAccessPricing.AllowsNetworkAccess defaults to true, so
    /// an omitted value differs from a new entity's value.
    /// </summary>
    public bool AllowsNetworkAccess { get; set; }
    public int? MaxNetworkVisitorsPerDay { get; set; }
    /// <summary>
    /// A whole-number percent with the same 80 default as the entity. The write shape has no
    /// DayPassValidHours, DayPassEntryCount or IsActive.
    /// </summary>
    public int HostPayoutPercent { get; set; } = 80;
    public string? Timezone { get; set; }
}

/// <summary>
/// Adds only Id and GymId, so every writable field is also in the read view.
/// </summary>
public class GymAccessPricingDto : GymAccessPricingWriteDto
{
    public Guid Id { get; set; }
    public Guid GymId { get; set; }
}

// ── Public self-registration ──

public class RegisterGymRequest
{
    [Required] public string GymName { get; set; } = string.Empty;
    [Required] public string OwnerName { get; set; } = string.Empty;
    /// <summary>
    /// Both [Required] and [EmailAddress] apply, and an empty string fails the first.
    /// </summary>
    [Required, EmailAddress] public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Only [Required] applies. This shape sets no length or complexity rule.
    /// </summary>
    [Required] public string Password { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? Address { get; set; }
    /// <summary>
    /// The plan is picked by code, unlike GymProvisionDto, which picks it by PlanId.
    /// </summary>
    [Required] public string PlanCode { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to BillingCycles.Annual when the caller omits it.
    /// </summary>
    public string BillingCycle { get; set; } = BillingCycles.Annual;
    public string? MusclesClientLock { get; set; }
}
