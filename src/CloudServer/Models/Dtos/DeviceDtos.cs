/*
 * Messages between a gym's on-site installation and the cloud. An installation activates with an
 * activation code and a machine fingerprint hash, and receives a licence token, its plan, feature
 * flags and limits. It then validates that token with the same fingerprint, reports its app
 * version, clock and hardware devices, and learns whether the licence is valid or in a grace
 * period. Data moves both ways: pushes of members, attendance, access and device logs are answered
 * with counts, and pulls return queued changes with a server cursor. A generic per-entity sync
 * comes in two matching shapes, and gate requests ask the cloud to allow or deny an entry.
 */
namespace CloudServer.Models.Dtos;

// ── Licence: public key, activation, validation ──

public class PublicKeyDto
{
    public string Algorithm { get; set; } = string.Empty;
    public string PublicKeyPem { get; set; } = string.Empty;
    /// <summary>
    /// Typed as object, so System.Text.Json writes whatever it holds by its runtime type.
    /// </summary>
    public object? Jwk { get; set; }
}

/// <summary>
/// Used by both the activation answer and the validation answer, so both carry the same limits.
/// </summary>
public class PlanLimitsDto
{
    public int MaxBranches { get; set; }
    public int MaxInstallations { get; set; }
    public int MaxMembers { get; set; }
    public int MaxDevices { get; set; }
    public int MaxOwnerUsers { get; set; }
}

public class DeviceActivateRequest
{
    /// <summary>
    /// Every field is nullable, so this class does not enforce which ones are required.
    /// </summary>
    public string? ActivationCode { get; set; }
    public string? MachineFingerprintHash { get; set; }
    public string? AppVersion { get; set; }
    public string? OsInfo { get; set; }
    public string? Hostname { get; set; }
    public string? Label { get; set; }
    public Guid? BranchId { get; set; }
}

public class DeviceActivateResponse
{
    public Guid InstallationId { get; set; }
    public Guid GymId { get; set; }
    public Guid? PlanId { get; set; }
    public string? PlanCode { get; set; }
    /// <summary>
    /// The token that DeviceValidateRequest later sends back.
    /// </summary>
    public string LicenseToken { get; set; } = string.Empty;
    public DateTime IssuedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public List<string> FeatureFlags { get; set; } = new();
    public PlanLimitsDto Limits { get; set; } = new();
}

/// <summary>A hardware device (gate, reader, ...) the installation reports on validation.</summary>
public class DeviceStatusDto
{
    public string DeviceId { get; set; } = string.Empty;
    public string? DeviceType { get; set; }
    public string? Label { get; set; }
    public string? FirmwareVersion { get; set; }
    public bool IsOnline { get; set; }
    public string? Status { get; set; }
}

public class DeviceValidateRequest
{
    /// <summary>
    /// Non-nullable strings that start empty, so a missing token or fingerprint arrives as empty
    /// text rather than null.
    /// </summary>
    public string LicenseToken { get; set; } = string.Empty;
    public string MachineFingerprintHash { get; set; } = string.Empty;
    public string? AppVersion { get; set; }
    public DateTime? LastSyncAt { get; set; }
    /// <summary>
    /// The installation's own clock, reported beside the server's view. It is nullable.
    /// </summary>
    public DateTime? ClientClock { get; set; }
    /// <summary>
    /// Nullable, so a validation can leave out the device list entirely rather than send an empty
    /// one.
    /// </summary>
    public List<DeviceStatusDto>? Devices { get; set; }
}

public class DeviceValidateResponse
{
    public bool Valid { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool InGracePeriod { get; set; }
    /// <summary>
    /// Nullable, and read together with InGracePeriod.
    /// </summary>
    public DateTime? GraceEndsAt { get; set; }
    public List<string> FeatureFlags { get; set; } = new();
    public PlanLimitsDto Limits { get; set; } = new();
}

// ── Sync: mirror push and change pull ──

public class DeviceMemberDto
{
    public Guid Id { get; set; }
    public Guid? BranchId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public string? Status { get; set; }
    public DateTime? BirthDay { get; set; }
}

public class DeviceAttendanceDto
{
    public Guid Id { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? MemberId { get; set; }
    /// <summary>
    /// Non-nullable, unlike the branch and member ids, so every attendance row carries a time.
    /// </summary>
    public DateTime At { get; set; }
    public string? Direction { get; set; }
    public string? Source { get; set; }
}

public class DeviceAccessDto
{
    public Guid Id { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? MemberId { get; set; }
    public Guid? GateId { get; set; }
    public DateTime At { get; set; }
    /// <summary>
    /// Outcome is a required string, defaulting to empty. Reason is optional.
    /// </summary>
    public string Outcome { get; set; } = string.Empty;
    public string? Reason { get; set; }
}

public class DeviceLogDto
{
    public Guid Id { get; set; }
    public Guid? DeviceId { get; set; }
    public DateTime At { get; set; }
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public class DeviceSyncPushRequest
{
    /// <summary>
    /// Each list is nullable, so a push may carry only some kinds of records.
    /// </summary>
    public List<DeviceMemberDto>? Members { get; set; }
    public List<DeviceAttendanceDto>? Attendance { get; set; }
    public List<DeviceAccessDto>? Access { get; set; }
    public List<DeviceLogDto>? DeviceLogs { get; set; }
}

public class DeviceSyncPushResponse
{
    public Guid BatchId { get; set; }
    /// <summary>
    /// Received, Inserted, Ignored and Errors are separate counts for the batch named by BatchId.
    /// </summary>
    public int Received { get; set; }
    public int Inserted { get; set; }
    public int Ignored { get; set; }
    public int Errors { get; set; }
}

public class DeviceSyncPullItemDto
{
    public Guid Id { get; set; }
    public string Resource { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public Guid TargetId { get; set; }
    /// <summary>
    /// Starts as "{}", so an item always has a JSON object even if no payload was set.
    /// </summary>
    public string PayloadJson { get; set; } = "{}";
    public DateTime EnqueuedAt { get; set; }
}

public class DeviceSyncPullResponse
{
    public List<DeviceSyncPullItemDto> Items { get; set; } = new();
    /// <summary>
    /// The cursor is a DateTime rather than an opaque token.
    /// </summary>
    public DateTime ServerCursor { get; set; }
}

/// <summary>One entity of the generic sync: its UUID, the operation and the whole row as JSON.</summary>
public class CloudSyncItem
{
    public Guid EntityUuid { get; set; }
    /// <summary>
    /// Op starts as "upsert", so an item that omits it is treated as an upsert string.
    /// </summary>
    public string Op { get; set; } = "upsert";
    /// <summary>
    /// The client's own update time, carried with each item.
    /// </summary>
    public DateTime ClientUpdatedAt { get; set; }
    public string PayloadJson { get; set; } = "{}";
}

public class CloudSyncItemResult
{
    public Guid EntityUuid { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

public class CloudSyncPushRequest
{
    public string EntityType { get; set; } = string.Empty;
    public List<CloudSyncItem> Items { get; set; } = new();
}

public class CloudSyncPushResponse
{
    public int Accepted { get; set; }
    public int Rejected { get; set; }
    /// <summary>
    /// One result per item, each with its own error text, beside the accepted and rejected totals.
    /// </summary>
    public List<CloudSyncItemResult> Results { get; set; } = new();
}

public class CloudSyncPullResponse
{
    public DateTime ServerCursor { get; set; }
    public List<CloudSyncItem> Items { get; set; } = new();
}

/// <summary>
/// This class and the other Outbox types repeat the CloudSync types field for field, as separate
/// classes.
/// </summary>
public class OutboxSyncItem
{
    public Guid EntityUuid { get; set; }
    public string Op { get; set; } = "upsert";
    public DateTime ClientUpdatedAt { get; set; }
    public string PayloadJson { get; set; } = "{}";
}

public class OutboxSyncItemResult
{
    public Guid EntityUuid { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

public class OutboxSyncPushRequest
{
    public string EntityType { get; set; } = string.Empty;
    public List<OutboxSyncItem> Items { get; set; } = new();
}

public class OutboxSyncPushResponse
{
    public int Accepted { get; set; }
    public int Rejected { get; set; }
    public List<OutboxSyncItemResult> Results { get; set; } = new();
}

public class OutboxSyncPullResponse
{
    public List<OutboxSyncItem> Items { get; set; } = new();
    public DateTime ServerCursor { get; set; }
}

// ── Gate decisions ──

public class VerifyCredentialRequest
{
    public Guid GymId { get; set; }
    public string? CredentialValue { get; set; }
}

public class VerifyCredentialResponse
{
    public bool Allowed { get; set; }
    public string? Reason { get; set; }
    public Guid? UserId { get; set; }
    public string? UserFullName { get; set; }
    public DateTime? MembershipEndDate { get; set; }
    /// <summary>
    /// A non-nullable int, so it reads 0 unless set, even when MembershipEndDate is null.
    /// </summary>
    public int RemainingDays { get; set; }
}

public class HomeAccessRequest
{
    public Guid HostGymId { get; set; }
    public Guid? CloudMemberId { get; set; }
    public string? CredentialValue { get; set; }
    public string? IdempotencyKey { get; set; }
    /// <summary>
    /// The caller reports this flag in the request, and the Services list adds service codes to
    /// price.
    /// </summary>
    public bool HasActiveMembership { get; set; }
    public List<string> Services { get; set; } = new();
}

public class HomePricingConfigDto
{
    public string GymType { get; set; } = string.Empty;
    public long CreditsPerEntry { get; set; }
    /// <summary>
    /// The peak price and window are optional. The window times are strings in local time, and the
    /// time zone is named separately.
    /// </summary>
    public long? PeakCreditsPerEntry { get; set; }
    public string? PeakStartLocal { get; set; }
    public string? PeakEndLocal { get; set; }
    public string? Timezone { get; set; }
}

public class HomeAccessResponse
{
    public bool Allowed { get; set; }
    public string DecisionType { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public Guid? MemberId { get; set; }
    public string? MemberFullName { get; set; }
    public long CreditsCharged { get; set; }
    public string? PricingRuleName { get; set; }
    public long? BalanceAfter { get; set; }
    public Guid? WalletTransactionId { get; set; }
    /// <summary>
    /// Nullable. It returns the home pricing setup with the decision.
    /// </summary>
    public HomePricingConfigDto? CachedPricingConfig { get; set; }
}
