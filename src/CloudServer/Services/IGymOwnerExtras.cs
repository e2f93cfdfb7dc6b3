/*
 * Declares the gym portal's log listings, staff user edits and device list. None of these calls
 * takes a gym id, so the gym they act on is not passed as an argument.
 */
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;

namespace CloudServer.Services;

/// <summary>The gym portal's log listings, staff user upkeep and device list, beside <see cref="IGymOwnerService"/>.</summary>
public interface IGymOwnerExtras
{
    Task<ApiResponse<List<AttendanceLogDto>>> ListAttendance(DateTime? since, int? take);
    Task<ApiResponse<List<AccessLogDto>>> ListAccess(DateTime? since, int? take);
    Task<ApiResponse<List<LicenseEventDto>>> ListLicenseEvents(int? take);
    Task<ApiResponse<List<AuditLogDto>>> ListAuditLogs(int? take);
    Task<ApiResponse<bool>> UpdateOwnerUser(Guid id, OwnerUserUpdateDto dto);
    Task<ApiResponse<bool>> DeleteOwnerUser(Guid id);
    /// <summary>
    /// Devices can be narrowed to one installation or left unnarrowed with null.
    /// </summary>
    Task<ApiResponse<List<InstallationDeviceDto>>> ListMyDevices(Guid? installationId);
}
