namespace CloudServer.Models.Dtos;

// The retention answers (/cloud-api/tenant/retention); its request bodies are in backend/CloudServer/Controllers/ClinicFollowUpController.cs.

/// <summary>A refusal with its message.</summary>
public record ErrorResponse(string Message);

/// <summary>One page of a retention list.</summary>
public record RetentionListResponse(string Cohort, DateTime AsOf, int Total, List<RetentionRowResponse> Items);

/// <summary>A member on a retention list: last visit, last membership end, latest follow-up, WhatsApp consent for the current phone.</summary>
public record RetentionRowResponse(
    Guid MemberId, string FullName, string? PhoneNumber, Guid? BranchId,
    DateTime? LastVisitAt, DateTime? MembershipEndsAt,
    FollowUpSummaryResponse? LastFollowUp, bool WhatsAppOptIn);

/// <summary>The latest follow-up of a member.</summary>
public record FollowUpSummaryResponse(string Outcome, string Notes, DateTime? NextFollowUpAt, DateTime CreatedAt);

/// <summary>A follow-up in a member's history.</summary>
public record FollowUpRecordResponse(Guid Id, string Cohort, string Outcome, string Notes, DateTime? NextFollowUpAt, DateTime CreatedAt);

/// <summary>A saved follow-up; Replay when the request identifier had already saved it.</summary>
public record FollowUpResponse(Guid Id, bool Replay);

/// <summary>
/// A member's messaging consent: WhatsAppOptIn holds only for the phone it was given for; NeedsReconfirmation when
/// it was given for another number.
/// </summary>
public record ConsentResponse(bool WhatsAppOptIn, bool NeedsReconfirmation, string? PhoneNumber, string? Evidence, int Version, DateTime? UpdatedAt);

/// <summary>The consent's version after a save.</summary>
public record ConsentSaveResponse(int Version);
