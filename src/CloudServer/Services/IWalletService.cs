/*
 * Declares the member credit-wallet operations: fetching or creating a wallet, paging its
 * transactions, and posting one ledger entry under an idempotency key. It also covers managing
 * credit packages, buying credits either directly or through a recharge request, buying day
 * passes, and listing wallets. Every method accepts an optional CancellationToken. All of them
 * except GetOrCreateWallet, which returns the CloudWallet entity itself, wrap their result in
 * ApiResponse.
 */
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;

namespace CloudServer.Services;

public interface IWalletService
{
    /// <summary>Return the member's wallet, creating a zero-balance one if it doesn't exist yet.</summary>
    Task<CloudWallet> GetOrCreateWallet(Guid memberId, Guid homeGymId, CancellationToken ct = default);

    Task<ApiResponse<WalletDto>> GetByMemberId(Guid memberId, CancellationToken ct = default);
    /// <summary>
    /// take and skip page through the member's transactions.
    /// </summary>
    Task<ApiResponse<WalletTransactionListDto>> GetTransactions(Guid memberId, int take, int skip, CancellationToken ct = default);

    /// <summary>Single-sided ledger debit or credit, keyed by an idempotency key.</summary>
    Task<ApiResponse<WalletTransactionDto>> ApplyTransaction(
        Guid memberId, Guid homeGymId,
        WalletTxnType type, WalletTxnDirection direction, long credits,
        string idempotencyKey,
        Guid? gymId = null, string? reference = null,
        string? noteAr = null, string? noteEn = null,
        CancellationToken ct = default);

    Task<ApiResponse<List<CreditPackageDto>>> ListPackages(bool includeInactive, CancellationToken ct = default);
    Task<ApiResponse<CreditPackageDto>> CreatePackage(CreditPackageWriteDto dto, CancellationToken ct = default);
    Task<ApiResponse<CreditPackageDto>> UpdatePackage(Guid id, CreditPackageWriteDto dto, CancellationToken ct = default);
    Task<ApiResponse<bool>> DeletePackage(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Purchase and RequestPurchase take the same arguments, but Purchase returns a
    /// CreditPurchaseDto while RequestPurchase returns a RechargeRequestAdminDto.
    /// </summary>
    Task<ApiResponse<CreditPurchaseDto>> Purchase(Guid memberId, Guid homeGymId, PurchaseRequestDto dto, CancellationToken ct = default);
    Task<ApiResponse<RechargeRequestAdminDto>> RequestPurchase(Guid memberId, Guid homeGymId, PurchaseRequestDto dto, CancellationToken ct = default);

    /// <summary>Buy a one-visit day pass, guarded by the caller's idempotency key.</summary>
    Task<ApiResponse<DayPassDto>> PurchaseDayPass(Guid memberId, Guid homeGymId, Guid gymId, string idempotencyKey, CancellationToken ct = default);

    /// <summary>
    /// q, take and skip narrow and page the list in the same way take and skip do in
    /// GetTransactions.
    /// </summary>
    Task<ApiResponse<List<WalletDto>>> ListWallets(string? q, int take, int skip, CancellationToken ct = default);
}
