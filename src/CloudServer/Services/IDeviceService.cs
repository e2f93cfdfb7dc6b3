/*
 * Declares the calls an installation makes to the cloud. Activate and Validate carry the caller's
 * IP beside the request. The remaining methods take an installation id, except PublicKey,
 * VerifyCredential and ResolveInstallationFromToken.
 */
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;

namespace CloudServer.Services;

/// <summary>The gym installations' side of the cloud: licence activation and validation, and sync.</summary>
public interface IDeviceService
{
    PublicKeyDto PublicKey();
    Task<ApiResponse<DeviceActivateResponse>> Activate(DeviceActivateRequest req, string? ip);
    Task<ApiResponse<DeviceValidateResponse>> Validate(DeviceValidateRequest req, string? ip);
    /// <summary>
    /// Three push and pull pairs follow: typed sync, generic sync and outbox sync. The generic and
    /// outbox pulls can narrow by entity type, and every pull takes an optional since time.
    /// </summary>
    Task<ApiResponse<DeviceSyncPushResponse>> Push(Guid installationId, DeviceSyncPushRequest req);
    Task<ApiResponse<DeviceSyncPullResponse>> Pull(Guid installationId, DateTime? since);
    Task<ApiResponse<CloudSyncPushResponse>> GenericPush(Guid installationId, CloudSyncPushRequest req);
    Task<ApiResponse<CloudSyncPullResponse>> GenericPull(Guid installationId, string? entityType, DateTime? since);
    Task<ApiResponse<OutboxSyncPushResponse>> OutboxPush(Guid installationId, OutboxSyncPushRequest req);
    Task<ApiResponse<OutboxSyncPullResponse>> OutboxPull(Guid installationId, string? entityType, DateTime? since);
    Task<ApiResponse<VerifyCredentialResponse>> VerifyCredential(VerifyCredentialRequest req);
    /// <summary>The installation a valid, unrevoked licence token belongs to, else null.</summary>
    Guid? ResolveInstallationFromToken(string? token);
}
