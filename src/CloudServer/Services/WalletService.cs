/*
 * Runs the member credit wallet on an EF Core database context. It looks up a member's wallet or
 * creates one, pages through the wallet's ledger, and applies single balance moves through
 * ApplyTransaction, which changes the balance and writes the ledger row inside one database
 * transaction. Purchase and PurchaseDayPass move credits through ApplyTransaction, using
 * idempotency keys built from the purchase id or from member, gym and UTC day. RequestPurchase
 * only records a pending recharge request against the wallet. Package catalog editing and an admin
 * wallet listing share the same context, and static mappers turn entities into DTOs inside
 * ApiResponse envelopes.
 */
using CloudServer.Data;
using CloudServer.Models;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System.Data;

namespace CloudServer.Services;

public class WalletService : IWalletService
{
    /// <summary>
    /// Every method uses this one context, so entities tracked in an earlier step of a call are
    /// still tracked when a later step saves. Purchase relies on this to update its purchase row
    /// after ApplyTransaction has saved on the same context.
    /// </summary>
    private readonly CloudDb _db;
    private readonly ILogger<WalletService> _log;

    public WalletService(CloudDb db, ILogger<WalletService> log)
    {
        _db = db;
        _log = log;
    }

    // ================================================================ WALLET
    public async Task<CloudWallet> GetOrCreateWallet(
        Guid memberId, Guid homeGymId, CancellationToken ct = default)
    {
        // On the read path a wallet that already exists is returned as a tracked entity, and
        // nothing is written.
        var wallet = await _db.Wallets.FirstOrDefaultAsync(w => w.MemberId == memberId, ct);
        if (wallet is not null) return wallet;

        // A new wallet gets only the member, the home gym and the currency IQD. Balance fields are
        // not set here.
        wallet = new CloudWallet
        {
            MemberId = memberId,
            GymId = homeGymId,
            Currency = "IQD"
        };
        _db.Wallets.Add(wallet);
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // A failed insert is treated as another request having created the wallet first.
            // Detaching the unsaved entity stops later saves on this shared context from retrying
            // it. The re-read uses FirstAsync, which throws when no row exists, so a failure with
            // some other cause still surfaces.
            _db.Entry(wallet).State = EntityState.Detached;
            wallet = await _db.Wallets.FirstAsync(w => w.MemberId == memberId, ct);
        }
        return wallet;
    }

    public async Task<ApiResponse<WalletDto>> GetByMemberId(Guid memberId, CancellationToken ct = default)
    {
        var w = await _db.Wallets.FirstOrDefaultAsync(x => x.MemberId == memberId, ct);
        if (w is null) return ApiResponse<WalletDto>.Fail("Wallet not found", 404);
        return ApiResponse<WalletDto>.Success(MapWallet(w));
    }

    public async Task<ApiResponse<WalletTransactionListDto>> GetTransactions(
        Guid memberId, int take, int skip, CancellationToken ct = default)
    {
        // Page size defaults to 50 when it is zero or negative and is then held to the range
        // 1..200. For example, take=0 gives 50, take=500 gives 200, and skip=-5 becomes 0.
        take = Math.Clamp(take <= 0 ? 50 : take, 1, 200);
        skip = Math.Max(0, skip);

        var w = await _db.Wallets.FirstOrDefaultAsync(x => x.MemberId == memberId, ct);
        if (w is null) return ApiResponse<WalletTransactionListDto>.Fail("Wallet not found", 404);

        // Newest rows come first. The count and the page both run against this same filtered
        // query, so Total is the size of the wallet's whole ledger, not the length of the page.
        var q = _db.WalletTransactions
            .Where(t => t.WalletId == w.Id)
            .OrderByDescending(t => t.CreatedAt);

        var total = await q.CountAsync(ct);
        // MapTxn sits in the final projection, where EF Core evaluates it on the client after the
        // rows are read.
        var items = await q.Skip(skip).Take(take)
            .Select(t => MapTxn(t))
            .ToListAsync(ct);

        return ApiResponse<WalletTransactionListDto>.Success(new WalletTransactionListDto
        {
            Wallet = MapWallet(w),
            Total = total,
            Items = items
        });
    }

    /// <summary>
    /// Apply one wallet transaction atomically. Returns the new txn (or existing one if idempotent).
    /// </summary>
    public async Task<ApiResponse<WalletTransactionDto>> ApplyTransaction(
        Guid memberId, Guid homeGymId,
        WalletTxnType type, WalletTxnDirection direction,
        long credits, string idempotencyKey,
        Guid? gymId = null, string? reference = null,
        string? noteAr = null, string? noteEn = null,
        CancellationToken ct = default)
    {
        // These checks run before any database access, so a zero or negative amount and a blank
        // key never reach a query. The key is matched together with the member, so the same key
        // text used by two members gives two separate transactions.
        if (credits <= 0)
            return ApiResponse<WalletTransactionDto>.Fail("Credits must be positive", 400);
        if (string.IsNullOrWhiteSpace(idempotencyKey))
            return ApiResponse<WalletTransactionDto>.Fail("Idempotency key required", 400);

        // Show exactly what's about to be charged so we can pinpoint stale/wrong keys.
        _log.LogInformation("ApplyTransaction member={M} type={T} dir={D} credits={C} key={K}",
            memberId, type, direction, credits, idempotencyKey);

        // Fast idempotency check (no transaction needed for reads).
        var existing = await _db.WalletTransactions
            .FirstOrDefaultAsync(t => t.MemberId == memberId && t.IdempotencyKey == idempotencyKey, ct);
        // A stored row with this member and key is returned with status 200 instead of 201, and
        // the balance does not change. The stored type, direction and amount are not compared with
        // the new call.
        if (existing is not null)
        {
            _log.LogInformation("Idempotent reuse: key={K} already created txn {Id}", idempotencyKey, existing.Id);
            return ApiResponse<WalletTransactionDto>.Success(MapTxn(existing),
                "Already applied (idempotent)", 200);
        }

        // One timestamp is shared by LastActivityAt and UpdatedAt in both branches below.
        var now = DateTime.UtcNow;

        // Ensure wallet exists before the balance update.
        var wallet = await _db.Wallets.FirstOrDefaultAsync(w => w.MemberId == memberId, ct);
        // This repeats GetOrCreateWallet's insert-or-reread logic and saves on its own, before the
        // balance transaction begins. A wallet created here therefore stays even if the steps
        // below fail.
        if (wallet is null)
        {
            wallet = new CloudWallet { MemberId = memberId, GymId = homeGymId, Currency = "IQD" };
            _db.Wallets.Add(wallet);
            try
            {
                await _db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException)
            {
                _db.Entry(wallet!).State = EntityState.Detached;
                wallet = await _db.Wallets.FirstAsync(w => w.MemberId == memberId, ct);
            }
        }

        // Despite its name, this variable holds the balance read back after the update in both the
        // debit branch and the credit branch.
        long debitedBalance = 0;
        await using var dbTxn = await _db.Database.BeginTransactionAsync(ct); // the balance moves only with its ledger row
        // Because of await using, any return before CommitAsync disposes the transaction without
        // committing it, which rolls back whatever it has written.
        if (direction == WalletTxnDirection.Debit)
        {
            // Atomic guarded debit: the WHERE clause itself is the balance check.
            var rows = await _db.Wallets
                .Where(w => w.Id == wallet!.Id && w.BalanceCredits >= credits)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(w => w.BalanceCredits, w => w.BalanceCredits - credits)
                    .SetProperty(w => w.PaidCredits, w => w.PaidCredits - credits)
                    .SetProperty(w => w.LifetimeSpentCredits, w => w.LifetimeSpentCredits + credits)
                    .SetProperty(w => w.LastActivityAt, now)
                    .SetProperty(w => w.UpdatedAt, now), ct);

            // Zero rows means the WHERE clause matched nothing: either the balance is below the
            // amount or the wallet row is gone. For example, a balance of 30 with credits of 50
            // leaves the row untouched and returns 402.
            if (rows == 0)
            {
                _log.LogWarning("Guarded debit blocked by WHERE Balance>={N} for wallet {W}", credits, wallet!.Id);
                return ApiResponse<WalletTransactionDto>.Fail("Insufficient wallet balance", 402);
            }
            // The read-back runs inside the same transaction as the update, so it sees this call's
            // own change. A balance of 100 debited by 30 reads 70.
            debitedBalance = await _db.Wallets.Where(w => w.Id == wallet!.Id)
                .Select(w => w.BalanceCredits).FirstAsync(ct);
        }
        else
        {
            // Credit: no floor to check.
            var rows = await _db.Wallets.Where(w => w.Id == wallet!.Id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(w => w.BalanceCredits, w => w.BalanceCredits + credits)
                    .SetProperty(w => w.PaidCredits, w => w.PaidCredits + credits)
                    .SetProperty(w => w.LifetimeEarnedCredits, w => w.LifetimeEarnedCredits + credits)
                    .SetProperty(w => w.LastActivityAt, now)
                    .SetProperty(w => w.UpdatedAt, now), ct);
            // The WHERE clause here has no balance condition, so zero rows can only mean that no
            // wallet row has this id.
            if (rows == 0) return ApiResponse<WalletTransactionDto>.Fail("Wallet not found or inactive");
            debitedBalance = await _db.Wallets.Where(w => w.Id == wallet!.Id)
                .Select(w => w.BalanceCredits).FirstAsync(ct);
        }

        // BalanceAfter is stored on the ledger row as a snapshot of the wallet balance right after
        // this move.
        long balanceAfter = debitedBalance;

        // The row carries the same member and key that the idempotency lookup above searches for,
        // so a retry with that key finds this row.
        var txn = new CloudWalletTransaction
        {
            WalletId = wallet!.Id,
            MemberId = memberId,
            Type = type,
            Direction = direction,
            Credits = credits,
            BalanceAfter = balanceAfter,
            GymId = gymId,
            IdempotencyKey = idempotencyKey,
            Reference = reference,
            NoteAr = noteAr,
            NoteEn = noteEn
        };
        _db.WalletTransactions.Add(txn);
        try
        {
            // This save runs inside dbTxn, so the balance update and the ledger row are committed
            // together at CommitAsync.
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            // A unique violation is treated as another call having stored the same member and key
            // first. Rolling back undoes this call's balance change, so the credits move once, and
            // the earlier row is returned as an idempotent 200.
            await dbTxn.RollbackAsync(ct);
            // Detaching stops later saves on this shared context from retrying the rejected row.
            _db.Entry(txn).State = EntityState.Detached;
            var winner = await _db.WalletTransactions
                .FirstAsync(t => t.MemberId == memberId && t.IdempotencyKey == idempotencyKey, ct);
            return ApiResponse<WalletTransactionDto>.Success(MapTxn(winner),
                "Already applied (idempotent)", 200);
        }
        await dbTxn.CommitAsync(ct);

        _log.LogInformation("Wallet txn applied: wallet={W} txn={T} dir={D} credits={C} balanceAfter={B}",
            wallet.Id, txn.Id, direction, credits, balanceAfter);

        // A new application returns 201, which lets callers tell it apart from the 200 idempotent
        // replies.
        return ApiResponse<WalletTransactionDto>.Success(MapTxn(txn), null, 201);
    }

    /// <summary>
    /// Classifies a save failure by the text of the provider's inner exception. It matches when
    /// that text contains "duplicate key" in any letter case, or contains 23505.
    /// </summary>
    private static bool IsUniqueViolation(DbUpdateException ex) =>
        ex.InnerException?.Message?.Contains("duplicate key", StringComparison.OrdinalIgnoreCase) == true
        || ex.InnerException?.Message?.Contains("23505") == true;

    // ================================================================ PACKAGES (catalog)
    public async Task<ApiResponse<List<CreditPackageDto>>> ListPackages(bool includeInactive, CancellationToken ct = default)
    {
        var q = _db.CreditPackages.AsQueryable();
        if (!includeInactive) q = q.Where(p => p.IsActive);
        // Catalog order is SortOrder first, then price among packages with equal SortOrder.
        var items = await q.OrderBy(p => p.SortOrder).ThenBy(p => p.PriceIqd).ToListAsync(ct);
        return ApiResponse<List<CreditPackageDto>>.Success(items.Select(MapPackage).ToList());
    }

    public async Task<ApiResponse<CreditPackageDto>> CreatePackage(CreditPackageWriteDto dto, CancellationToken ct = default)
    {
        // Code, a positive Credits and a positive PriceIqd are required. Bonus credits, flags and
        // sort order are stored as sent, and a missing name is stored as an empty string.
        if (string.IsNullOrWhiteSpace(dto.Code))
            return ApiResponse<CreditPackageDto>.Fail("Code is required", 400);
        if (dto.Credits <= 0 || dto.PriceIqd <= 0)
            return ApiResponse<CreditPackageDto>.Fail("Credits and price must be positive", 400);

        if (await _db.CreditPackages.AnyAsync(p => p.Code == dto.Code, ct))
            return ApiResponse<CreditPackageDto>.Fail("Code already exists", 409);

        var p = new CloudCreditPackage
        {
            Code = dto.Code.Trim(),
            NameAr = dto.NameAr ?? "",
            NameEn = dto.NameEn ?? "",
            DescriptionAr = dto.DescriptionAr,
            DescriptionEn = dto.DescriptionEn,
            Credits = dto.Credits,
            BonusCredits = dto.BonusCredits,
            PriceIqd = dto.PriceIqd,
            IsActive = dto.IsActive,
            IsFeatured = dto.IsFeatured,
            SortOrder = dto.SortOrder
        };
        _db.CreditPackages.Add(p);
        await _db.SaveChangesAsync(ct);
        return ApiResponse<CreditPackageDto>.Success(MapPackage(p), "Package created", 201);
    }

    public async Task<ApiResponse<CreditPackageDto>> UpdatePackage(Guid id, CreditPackageWriteDto dto, CancellationToken ct = default)
    {
        // FindAsync takes the key values as an array, here just the id. It returns null when no
        // package has that id.
        var p = await _db.CreditPackages.FindAsync([id], ct);
        if (p is null) return ApiResponse<CreditPackageDto>.Fail("Package not found", 404);

        // Code changes only when a non-blank value differs from the current code. The duplicate
        // check leaves out this package itself.
        if (!string.IsNullOrWhiteSpace(dto.Code) && dto.Code != p.Code)
        {
            var dup = await _db.CreditPackages.AnyAsync(x => x.Code == dto.Code && x.Id != id, ct);
            if (dup) return ApiResponse<CreditPackageDto>.Fail("Code already exists", 409);
            p.Code = dto.Code.Trim();
        }

        // Fields update in different ways. A null name keeps the old name, and a zero or negative
        // Credits or PriceIqd keeps the old value. Descriptions, bonus, flags and sort order are
        // always overwritten with whatever the DTO holds.
        p.NameAr = dto.NameAr ?? p.NameAr;
        p.NameEn = dto.NameEn ?? p.NameEn;
        p.DescriptionAr = dto.DescriptionAr;
        p.DescriptionEn = dto.DescriptionEn;
        if (dto.Credits > 0) p.Credits = dto.Credits;
        p.BonusCredits = dto.BonusCredits;
        if (dto.PriceIqd > 0) p.PriceIqd = dto.PriceIqd;
        p.IsActive = dto.IsActive;
        p.IsFeatured = dto.IsFeatured;
        p.SortOrder = dto.SortOrder;
        p.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
        return ApiResponse<CreditPackageDto>.Success(MapPackage(p), "Package updated", 200);
    }

    /// <summary>
    /// Soft-delete: mark inactive so historical purchases keep their reference. Hard delete only
    /// allowed when no purchases reference the package.
    /// </summary>
    public async Task<ApiResponse<bool>> DeletePackage(Guid id, CancellationToken ct = default)
    {
        var p = await _db.CreditPackages.FindAsync([id], ct);
        if (p is null) return ApiResponse<bool>.Fail("Package not found", 404);

        // If any purchase row refers to the package, the method deactivates it instead of deleting
        // it. Both outcomes return true, so only the message tells callers which one happened.
        var hasPurchases = await _db.CreditPurchases.AnyAsync(x => x.PackageId == id, ct);
        if (hasPurchases)
        {
            p.IsActive = false;
            p.UpdatedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
            return ApiResponse<bool>.Success(true, "Package deactivated (has historical purchases)", 200);
        }

        _db.CreditPackages.Remove(p);
        await _db.SaveChangesAsync(ct);
        return ApiResponse<bool>.Success(true, "Package deleted", 200);
    }

    // ================================================================ PURCHASES
    public async Task<ApiResponse<CreditPurchaseDto>> Purchase(
        Guid memberId, Guid homeGymId, PurchaseRequestDto dto, CancellationToken ct = default)
    {
        if (dto.PackageId == default)
            return ApiResponse<CreditPurchaseDto>.Fail("PackageId required", 400);
        if (string.IsNullOrWhiteSpace(dto.PaymentMethod))
            return ApiResponse<CreditPurchaseDto>.Fail("PaymentMethod required (cash|fib|fastpay|sulaf|...)", 400);

        var pkg = await _db.CreditPackages.FirstOrDefaultAsync(p => p.Id == dto.PackageId, ct);
        if (pkg is null) return ApiResponse<CreditPurchaseDto>.Fail("Package not found", 404);
        if (!pkg.IsActive) return ApiResponse<CreditPurchaseDto>.Fail("Package is not active", 409);

        // Price and credits are copied from the package when the purchase is made, so later
        // catalog edits leave this record unchanged. CreditsAdded is Credits plus BonusCredits;
        // for example, 100 + 20 gives 120.
        var purchase = new CloudCreditPurchase
        {
            PackageId = pkg.Id,
            MemberId = memberId,
            PriceIqd = pkg.PriceIqd,
            CreditsAdded = pkg.Credits + pkg.BonusCredits,
            PaymentMethod = dto.PaymentMethod!.Trim(),
            PaymentReference = dto.PaymentReference?.Trim(),
            Status = PurchaseStatus.Pending
        };
        _db.CreditPurchases.Add(purchase);
        try
        {
            // The Pending row is stored before the wallet is touched. Its status is set to
            // Completed or Failed afterwards, depending on the wallet result.
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            // A unique violation is resolved by loading the earlier purchase with the same
            // PaymentReference and returning it with status 200.
            var existing = await _db.CreditPurchases.FirstAsync(p => p.PaymentReference == purchase.PaymentReference, ct);
            return ApiResponse<CreditPurchaseDto>.Success(MapPurchase(existing, pkg), "Already applied (idempotent)", 200);
        }

        // Credit the wallet
        var txnResult = await ApplyTransaction(
            memberId, homeGymId,
            WalletTxnType.Purchase, WalletTxnDirection.Credit,
            purchase.CreditsAdded, $"purchase|{purchase.Id}",
            gymId: null,
            reference: purchase.Id.ToString(),
            noteAr: "شراء باقة",
            noteEn: "Package purchase",
            ct: ct);

        // The credit above is keyed on purchase|<purchase id>, so calling ApplyTransaction again
        // for the same purchase returns the first ledger row instead of crediting twice. On
        // failure the purchase is kept as Failed with the wallet's message, not removed.
        if (!txnResult.IsSuccess)
        {
            purchase.Status = PurchaseStatus.Failed;
            purchase.FailureReason = txnResult.Message;
            await _db.SaveChangesAsync(ct);
            return ApiResponse<CreditPurchaseDto>.Fail(txnResult.Message ?? "Wallet credit failed");
        }

        // Completion links the purchase to the ledger row, and the save writes the purchase's new
        // status and link.
        purchase.Status = PurchaseStatus.Completed;
        purchase.CompletedAt = DateTime.UtcNow;
        purchase.WalletTransactionId = txnResult.Data!.Id;
        await _db.SaveChangesAsync(ct);

        return ApiResponse<CreditPurchaseDto>.Success(MapPurchase(purchase, pkg), "Purchase completed", 201);
    }

    /// <summary>
    /// A member's own package purchase: unpaid until reviewed, it waits as a pending recharge request that the gym or the
    /// platform approves (crediting the wallet once) or rejects. The payment reference keeps a repeat from asking twice.
    /// </summary>
    public async Task<ApiResponse<RechargeRequestAdminDto>> RequestPurchase(
        Guid memberId, Guid homeGymId, PurchaseRequestDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.PaymentMethod))
            return ApiResponse<RechargeRequestAdminDto>.Fail("PaymentMethod required (cash|fib|fastpay|sulaf|...)", 400);
        var pkg = await _db.CreditPackages.FirstOrDefaultAsync(p => p.Id == dto.PackageId, ct);
        if (pkg is null) return ApiResponse<RechargeRequestAdminDto>.Fail("Package not found", 404);
        if (!pkg.IsActive) return ApiResponse<RechargeRequestAdminDto>.Fail("Package is not active", 409);

        // A key is built only when a payment reference is given. For example, reference ABC gives
        // purchase|<package id>|ABC. Without a reference every call creates a new request.
        var key = string.IsNullOrWhiteSpace(dto.PaymentReference) ? null : $"purchase|{pkg.Id}|{dto.PaymentReference.Trim()}";
        var existing = key is null ? null
            : await _db.RechargeRequests.FirstOrDefaultAsync(r => r.MemberId == memberId && r.IdempotencyKey == key, ct);
        if (existing is not null)
            return ApiResponse<RechargeRequestAdminDto>.Success(MapRecharge(existing), "Already requested (idempotent)", 200);

        // The wallet is fetched or created only so the request can hold its id. No credits move in
        // this method.
        var wallet = await GetOrCreateWallet(memberId, homeGymId, ct);
        var request = new RechargeRequest
        {
            MemberId = memberId,
            WalletId = wallet.Id,
            PaymentMethod = dto.PaymentMethod.Trim(),
            Credits = pkg.Credits + pkg.BonusCredits,
            AmountIqd = pkg.PriceIqd,
            Reference = dto.PaymentReference?.Trim(),
            IdempotencyKey = key
        };
        _db.RechargeRequests.Add(request);
        await _db.SaveChangesAsync(ct);
        return ApiResponse<RechargeRequestAdminDto>.Success(MapRecharge(request), "Purchase pending approval", 201);
    }

    private static RechargeRequestAdminDto MapRecharge(RechargeRequest r) => new()
    {
        Id = r.Id, MemberId = r.MemberId, PaymentMethod = r.PaymentMethod, Credits = r.Credits, AmountIqd = r.AmountIqd,
        Status = r.Status.ToString(), Reference = r.Reference, ReviewNotes = r.ReviewNotes, CreatedAt = r.CreatedAt, ReviewedAt = r.ReviewedAt
    };

    // ================================================================ DAY PASS
    public async Task<ApiResponse<DayPassDto>> PurchaseDayPass(
        Guid memberId, Guid homeGymId, Guid gymId,
        string? idempotencyKey, CancellationToken ct = default)
    {
        // Pricing must exist and be active for the target gym. The charge is DayPassCredits; a
        // null value becomes 0, which ApplyTransaction rejects as non-positive, and this method
        // then returns 400.
        var pricing = await _db.GymAccessPricings.FirstOrDefaultAsync(x => x.GymId == gymId, ct);
        if (pricing is null || !pricing.IsActive)
            return ApiResponse<DayPassDto>.Fail("This gym does not offer day passes", 400);

        // With no caller key, the key is built from member, gym and the current UTC date in
        // yyyyMMdd form. A second request for the same gym on the same UTC day therefore gets the
        // first pass back.
        var key = string.IsNullOrWhiteSpace(idempotencyKey)
            ? $"daypass|{memberId}|{gymId}|{DateOnly.FromDateTime(DateTime.UtcNow):yyyyMMdd}"
            : idempotencyKey;

        // The day-pass table is checked first. If an earlier debit with this key succeeded but no
        // pass was saved, ApplyTransaction below returns that debit as an idempotent 200, and a
        // pass is then issued without charging again.
        var prior = await _db.DayPasses.FirstOrDefaultAsync(d => d.MemberId == memberId && d.IdempotencyKey == key, ct);
        if (prior is not null) return ApiResponse<DayPassDto>.Success(MapDayPass(prior), "Already applied (idempotent)", 200);

        var debitResult = await ApplyTransaction(
            memberId, homeGymId,
            WalletTxnType.DayPass, WalletTxnDirection.Debit,
            pricing.DayPassCredits ?? 0, key,
            gymId: gymId,
            reference: $"day|{gymId}",
            noteAr: "تذكرة يوم",
            noteEn: "Day pass",
            ct: ct);

        // A failure whose message contains "Insufficient" is returned as 409 instead of
        // ApplyTransaction's 402. Every other failure becomes 400.
        if (!debitResult.IsSuccess)
            return ApiResponse<DayPassDto>.Fail(debitResult.Message ?? "Debit failed",
                debitResult.Message?.Contains("Insufficient") == true ? 409 : 400);

        // Validity starts now and lasts DayPassValidHours, and the entry allowance is copied from
        // pricing. DateTime.UtcNow is read several times, so PurchasedAt, ValidFromUtc and
        // ValidUntilUtc can differ by the time between those reads.
        var dayPass = new CloudDayPass
        {
            MemberId = memberId,
            GymId = gymId,
            WalletId = debitResult.Data!.WalletId,
            WalletTransactionId = debitResult.Data!.Id,
            IdempotencyKey = key,
            CreditsCharged = pricing.DayPassCredits ?? 0,
            PurchasedAt = DateTime.UtcNow,
            ValidFromUtc = DateTime.UtcNow,
            ValidUntilUtc = DateTime.UtcNow.AddHours(pricing.DayPassValidHours),
            EntryCount = pricing.DayPassEntryCount,
            Status = DayPassStatus.Active
        };
        _db.DayPasses.Add(dayPass);
        await _db.SaveChangesAsync(ct);

        return ApiResponse<DayPassDto>.Success(MapDayPass(dayPass), "Day pass issued", 201);
    }

    // ================================================================ ADMIN
    public async Task<ApiResponse<List<WalletDto>>> ListWallets(
        string? q, int take, int skip, CancellationToken ct = default)
    {
        // Uses the same paging rules as GetTransactions: default 50, capped to 1..200, and a
        // negative skip becomes 0.
        take = Math.Clamp(take <= 0 ? 50 : take, 1, 200);
        skip = Math.Max(0, skip);

        var query = _db.Wallets.AsQueryable();
        // Search text that is not a GUID adds no filter, so the whole wallet list is paged.
        if (!string.IsNullOrWhiteSpace(q))
        {
            // Exact GUID match on either member or home gym
            if (Guid.TryParse(q, out var gid))
                query = query.Where(w => w.MemberId == gid || w.GymId == gid);
        }

        // Wallets with no recorded activity fall back to their creation time, which gives every
        // wallet a single recency order.
        var items = await query
            .OrderByDescending(w => w.LastActivityAt ?? w.CreatedAt)
            .Skip(skip).Take(take)
            .ToListAsync(ct);

        return ApiResponse<List<WalletDto>>.Success(items.Select(MapWallet).ToList());
    }

    // ================================================================ MAPPERS
    private static WalletDto MapWallet(CloudWallet w) => new()
    {
        Id = w.Id,
        MemberId = w.MemberId,
        GymId = w.GymId,
        BalanceCredits = w.BalanceCredits,
        PaidCredits = w.PaidCredits,
        FreeCredits = w.FreeCredits,
        FreeCreditsExpiresAt = w.FreeCreditsExpiresAt,
        LifetimeEarnedCredits = w.LifetimeEarnedCredits,
        LifetimeSpentCredits = w.LifetimeSpentCredits,
        Currency = w.Currency,
        LastActivityAt = w.LastActivityAt,
        CreatedAt = w.CreatedAt
    };

    /// <summary>
    /// SignedCredits multiplies the integer value of the direction enum by Credits, so its sign
    /// depends on how WalletTxnDirection numbers its members.
    /// </summary>
    private static WalletTransactionDto MapTxn(CloudWalletTransaction t) => new()
    {
        Id = t.Id,
        WalletId = t.WalletId,
        MemberId = t.MemberId,
        Type = t.Type.ToString(),
        Direction = t.Direction.ToString(),
        Credits = t.Credits,
        SignedCredits = (int)t.Direction * t.Credits,
        BalanceAfter = t.BalanceAfter,
        GymId = t.GymId,
        Reference = t.Reference,
        NoteAr = t.NoteAr,
        NoteEn = t.NoteEn,
        CreatedAt = t.CreatedAt
    };

    /// <summary>
    /// TotalCredits is the same Credits plus BonusCredits sum that Purchase credits and
    /// RequestPurchase records.
    /// </summary>
    private static CreditPackageDto MapPackage(CloudCreditPackage p) => new()
    {
        Id = p.Id,
        Code = p.Code,
        NameAr = p.NameAr,
        NameEn = p.NameEn,
        DescriptionAr = p.DescriptionAr,
        DescriptionEn = p.DescriptionEn,
        Credits = p.Credits,
        BonusCredits = p.BonusCredits,
        TotalCredits = p.Credits + p.BonusCredits,
        PriceIqd = p.PriceIqd,
        IsActive = p.IsActive,
        IsFeatured = p.IsFeatured,
        SortOrder = p.SortOrder
    };

    /// <summary>
    /// The package argument is optional. Without it, PackageCode and PackageNameEn stay null.
    /// </summary>
    private static CreditPurchaseDto MapPurchase(CloudCreditPurchase p, CloudCreditPackage? pkg = null) => new()
    {
        Id = p.Id,
        PackageId = p.PackageId,
        PackageCode = pkg?.Code,
        PackageNameEn = pkg?.NameEn,
        MemberId = p.MemberId,
        PriceIqd = p.PriceIqd,
        CreditsAdded = p.CreditsAdded,
        PaymentMethod = p.PaymentMethod,
        PaymentReference = p.PaymentReference,
        Status = p.Status.ToString(),
        CompletedAt = p.CompletedAt,
        FailureReason = p.FailureReason,
        WalletTransactionId = p.WalletTransactionId,
        CreatedAt = p.CreatedAt
    };

    private static DayPassDto MapDayPass(CloudDayPass d) => new()
    {
        Id = d.Id,
        MemberId = d.MemberId,
        GymId = d.GymId,
        CreditsCharged = d.CreditsCharged,
        PurchasedAt = d.PurchasedAt,
        ValidFromUtc = d.ValidFromUtc,
        ValidUntilUtc = d.ValidUntilUtc,
        EntryCount = d.EntryCount,
        LastUsedAt = d.LastUsedAt,
        Status = d.Status.ToString()
    };
}
