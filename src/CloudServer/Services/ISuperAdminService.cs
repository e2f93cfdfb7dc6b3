/*
 * Declares the super-admin operations of the cloud server, each returning its result inside an
 * ApiResponse envelope. They cover gyms, with a pending-review queue and approve or reject steps,
 * branches per gym, plans, and subscriptions with renew, suspend, reactivate and cancel. They also
 * cover activation codes, installations, a dashboard, and review of payment requests across gyms.
 */
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;

namespace CloudServer.Services;

public interface ISuperAdminService
{
    Task<ApiResponse<List<GymDto>>> ListGyms(string? q);
    /// <summary>
    /// ListPendingReview, PendingReviewCount, ApproveGym and RejectGym make up the review queue,
    /// and the last two each take their own DTO and return a GymDto.
    /// </summary>
    Task<ApiResponse<List<GymDto>>> ListPendingReview();
    Task<ApiResponse<int>> PendingReviewCount();
    Task<ApiResponse<GymDto>> ApproveGym(Guid id, GymApproveDto dto);
    Task<ApiResponse<GymDto>> RejectGym(Guid id, GymRejectDto dto);
    Task<ApiResponse<GymDto>> CreateGym(GymCreateDto dto);
    Task<ApiResponse<GymDto>> UpdateGym(Guid id, GymUpdateDto dto);
    Task<ApiResponse<bool>> DeleteGym(Guid id);

    Task<ApiResponse<List<BranchDto>>> ListBranches(Guid gymId);
    Task<ApiResponse<BranchDto>> CreateBranch(BranchCreateDto dto);
    Task<ApiResponse<BranchDto>> UpdateBranch(Guid id, BranchUpdateDto dto);
    Task<ApiResponse<bool>> DeleteBranch(Guid id);

    Task<ApiResponse<List<PlanDto>>> ListPlans();
    Task<ApiResponse<PlanDto>> CreatePlan(PlanCreateDto dto);
    Task<ApiResponse<PlanDto>> UpdatePlan(Guid id, PlanUpdateDto dto);
    Task<ApiResponse<bool>> DeletePlan(Guid id);

    /// <summary>
    /// The gym id is nullable here, unlike ListBranches and ListActivationCodes, which require one.
    /// </summary>
    Task<ApiResponse<List<SubscriptionDto>>> ListSubscriptions(Guid? gymId);
    Task<ApiResponse<SubscriptionDto>> CreateSubscription(SubscriptionCreateDto dto);
    Task<ApiResponse<SubscriptionDto>> Renew(Guid id, SubscriptionRenewDto dto);
    Task<ApiResponse<SubscriptionDto>> Suspend(Guid id, SubscriptionSuspendDto dto);
    Task<ApiResponse<SubscriptionDto>> Reactivate(Guid id);
    Task<ApiResponse<SubscriptionDto>> Cancel(Guid id);

    Task<ApiResponse<ActivationCodeDto>> CreateActivationCode(ActivationCodeCreateDto dto);
    Task<ApiResponse<List<ActivationCodeDto>>> ListActivationCodes(Guid gymId);
    Task<ApiResponse<ActivationCodeDto>> RevokeActivationCode(Guid id);
    /// <summary>
    /// ResetForRebind is keyed by an installation id, not an activation-code id, yet it returns an
    /// ActivationCodeDto.
    /// </summary>
    Task<ApiResponse<ActivationCodeDto>> ResetForRebind(Guid installationId);

    Task<ApiResponse<List<InstallationDto>>> ListInstallations(Guid? gymId);
    Task<ApiResponse<InstallationDto>> GetInstallation(Guid id);

    Task<ApiResponse<SuperAdminDashboardDto>> Dashboard();

    /// <summary>
    /// Both the gym id and the status filter are nullable.
    /// </summary>
    Task<ApiResponse<List<AdminPaymentRequestDto>>> ListAllPaymentRequests(Guid? gymId, string? status);
    Task<ApiResponse<AdminPaymentRequestDto>> ReviewPaymentRequest(Guid id, PaymentRequestReviewDto dto);
}
