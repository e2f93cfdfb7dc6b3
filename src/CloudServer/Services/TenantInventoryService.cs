/*
 * Changes a product's stock per branch and its overall total together, and adds a movement row
 * that records the delta and the resulting branch balance. Balance finds or creates the branch row
 * and Move applies a range-checked delta through it. Lock serializes commerce writes per gym.
 */
using CloudServer.Data; using CloudServer.Helpers; using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

/// Unique source of movement, branch-balance and product-total writes.
public sealed class TenantInventoryService(CloudDb db)
{
    /// <summary>
    /// Postgres transaction-scoped advisory lock keyed by hashtext of "commerce:" plus the gym id;
    /// it is released at commit or rollback, so it only holds inside the caller's transaction.
    /// </summary>
    public static Task Lock(CloudDb db, Guid gym) => db.Database.ExecuteSqlInterpolatedAsync(
        $"SELECT pg_advisory_xact_lock(hashtext({"commerce:" + gym}))");
    public Task<bool> Enabled(Guid gym) => db.TenantInventoryConfigs.AnyAsync(c => c.GymId == gym && c.BranchStockEnabled);
    public Task<bool> ActiveBranch(Guid gym, Guid branch) => db.GymBranches.AnyAsync(b => b.Id == branch && b.GymId == gym && b.IsActive && !b.IsDeleted);

    public async Task<TenantBranchStock> Balance(Guid gym, Guid branch, Guid product)
    {
        // Checking tracked entities first returns a row added earlier in this same unit of work,
        // which a database query would miss, so no second row is created for the same key.
        if (db.TenantBranchStocks.Local
            .SingleOrDefault(s => s.GymId == gym && s.BranchId == branch && s.ProductId == product) is { } cached)
            return cached;
        var s = await db.TenantBranchStocks.SingleOrDefaultAsync(s => s.GymId == gym && s.BranchId == branch && s.ProductId == product);
        if (s == null) { s = new() { GymId = gym, BranchId = branch, ProductId = product }; db.TenantBranchStocks.Add(s); }
        return s;
    }

    /// changeTotal=false is only for transfers that restore the old header total.
    public async Task<bool> Move(TenantProduct product, Guid branch, int delta, string kind, Guid source,
        string? reason = null, bool changeTotal = true)
    {
        var stock = await Balance(product.GymId, branch, product.Id);
        // The sums are computed as long so that an extreme delta cannot overflow int before the 0
        // to 1,000,000 check. For example, stock 5 with delta -7 gives -2, and Move returns false
        // with nothing changed.
        var branchQty = (long)stock.Quantity + delta;
        var total = (long)product.StockQuantity + (changeTotal ? delta : 0);
        if (delta == 0 || branchQty < 0 || branchQty > 1_000_000 ||
            total < 0 || total > 1_000_000) return false;
        stock.Quantity = (int)branchQty; stock.Version++; stock.UpdatedAt = DateTime.UtcNow;
        if (changeTotal) product.StockQuantity = (int)total;
        product.UpdatedAt = DateTime.UtcNow;
        db.TenantStockMovements.Add(new() { GymId = product.GymId, BranchId = branch, ProductId = product.Id,
            Delta = delta, BalanceAfter = stock.Quantity, Kind = kind, SourceId = source,
            Reason = reason, OperatorId = CurrentUser.GetUserId() });
        return true;
    }
}
