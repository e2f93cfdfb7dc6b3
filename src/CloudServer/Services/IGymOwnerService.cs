/*
 * Declares the gym owner portal's calls, grouped by dashboard and billing, payment requests,
 * members, branches and installations, notifications, and users with their feature permissions.
 * Most methods take no gym id and answer with an ApiResponse.
 */
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;

namespace CloudServer.Services;

/// <summary>The gym owner portal: dashboard, billing, payment requests, members, fleet, notifications, users.</summary>
public interface IGymOwnerService
{
    Task<ApiResponse<OwnerDashboardDto>> Dashboard();
    Task<ApiResponse<OwnerSubscriptionDto>> GetSubscription();
    Task<ApiResponse<List<InvoiceDto>>> ListInvoices();
    /// <summary>
    /// This is the only call here that takes an explicit gym id. It answers with a bare nullable
    /// DTO instead of an ApiResponse, so null comes back when no receipt is found.
    /// </summary>
    Task<InvoiceReceiptDto?> GetInvoiceForReceipt(Guid gymId, Guid invoiceId);

    Task<ApiResponse<List<PaymentRequestDto>>> ListPaymentRequests();
    Task<ApiResponse<PaymentRequestDto>> SubmitPaymentRequest(PaymentRequestSubmitDto dto);

    /// <summary>
    /// Members are paged with optional take and skip.
    /// </summary>
    Task<ApiResponse<List<CloudMemberDto>>> ListMembers(int? take, int? skip);
    Task<ApiResponse<CloudMemberDto>> EditMember(Guid id, CloudMemberEditDto dto);

    Task<ApiResponse<List<BranchDto>>> ListMyBranches();
    Task<ApiResponse<List<InstallationDto>>> ListMyInstallations();
    Task<ApiResponse<List<NotificationDto>>> ListNotifications(bool unreadOnly);
    Task<ApiResponse<bool>> MarkNotificationRead(Guid id);

    Task<ApiResponse<List<OwnerUserDto>>> ListOwnerUsers();
    Task<ApiResponse<List<UserFeaturePermissionDto>>> GetUserPermissions(Guid userId);
    /// <summary>
    /// The permission list as it stands after the write is returned.
    /// </summary>
    Task<ApiResponse<List<UserFeaturePermissionDto>>> SetUserPermissions(Guid userId, SetUserFeaturePermissionsRequest req);
}
