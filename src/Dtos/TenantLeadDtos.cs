/*
 * Positional records carrying tenant lead data: full lead details, a status alone, an activity
 * entry and conversion details.
 */
using CloudServer.Models;

namespace CloudServer.Controllers
{
    public record class TenantLeadDto(
        string FullName,
        string PhoneNumber,
        string? Email,
        int Source,
        int Status,
        Guid? AssignedToId,
        string? Notes,
        DateTime? FollowUpDate
    );

    public record class TenantLeadStatusDto(
        int Status
    );

    /// <summary>
    /// ActivityDate and UpdateLeadStatus default to null, so they may be omitted.
    /// </summary>
    public record class TenantLeadActivityDto(
        int ActivityType,
        string? Notes,
        DateTime? ActivityDate = null,
        int? UpdateLeadStatus = null
    );

    /// <summary>
    /// Every parameter defaults to null, so an instance can be built without arguments.
    /// </summary>
    public record class TenantLeadConvertDto(
        Guid? ExistingMemberId = null,
        string? FullName = null,
        string? PhoneNumber = null,
        string? Email = null
    );
}
