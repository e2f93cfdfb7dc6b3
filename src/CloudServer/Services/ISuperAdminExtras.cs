/*
 * Declares the super admin's cross-gym queries and edits. They cover owner users, audit and
 * licence logs, validation history, devices and feature permissions. Gym and installation filters
 * are optional here, unlike in the gym portal's variants.
 */
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;

namespace CloudServer.Services;

/// <summary>Operations console queries the super admin controller calls beside <see cref="ISuperAdminService"/>.</summary>
public interface ISuperAdminExtras
{
    Task<ApiResponse<List<OwnerUserDto>>> ListOwnerUsers(Guid? gymId);
    Task<ApiResponse<OwnerUserDto>> GetOwnerUser(Guid id);
    Task<ApiResponse<bool>> UpdateOwnerUser(Guid id, OwnerUserUpdateDto dto);
    Task<ApiResponse<bool>> DeleteOwnerUser(Guid id);

    Task<ApiResponse<List<AuditLogDto>>> ListAuditLogs(Guid? gymId, int? take);
    /// <summary>
    /// Both gymId and installationId are optional and can be combined.
    /// </summary>
    Task<ApiResponse<List<LicenseEventDto>>> ListLicenseEvents(Guid? gymId, Guid? installationId, int? take);
    /// <summary>
    /// Validation history is the one listing that requires an installation.
    /// </summary>
    Task<ApiResponse<List<ValidationHistoryDto>>> ListValidations(Guid installationId, int? take);
    Task<ApiResponse<List<InstallationDeviceDto>>> ListDevices(Guid? gymId, Guid? installationId);

    Task<ApiResponse<List<AdminUserFeaturePermissionDto>>> GetOwnerUserPermissions(Guid userId);
    Task<ApiResponse<List<AdminUserFeaturePermissionDto>>> SetOwnerUserPermissions(Guid userId, AdminSetUserFeaturePermissionsRequest req);
}
