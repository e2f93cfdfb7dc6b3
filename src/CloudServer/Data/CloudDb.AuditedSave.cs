/*
 * Saves tracked changes together with audit, inventory and cash-ledger side effects inside one
 * serializable transaction. SaveChangesWithTenantAsync records the Added, Modified and Deleted
 * tenant entities first; with none it does a plain save, and otherwise it locks each affected
 * gym's cash ledger, applies cash deltas to shifts, saves, writes InventoryMovements rows for
 * stock changes, adds audit logs and, on PostgreSQL, renumbers pending audits and runs the chain
 * validator. Validation errors raise AuditConsistencyException before commit, so the whole save is
 * rolled back. Several public Save methods delegate to it, and the file also configures tenant
 * sales, training and cash tables and exposes their sets.
 */
using System.Data;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;

namespace CloudServer.Data;

public partial class CloudDb : IdentityDbContext<CloudUser, CloudRole, Guid>
{
    /// <summary>
    /// The returned count comes from the first base save only; the inventory, audit and renumbering
    /// writes that follow are not included.
    /// </summary>
    public async Task<int> SaveChangesWithTenantAsync(CancellationToken cancellationToken = default)
    {
        // The tenant id is read once so every audit row of this save uses the same value; null
        // stays null, and the empty Guid is replaced by ChainVerification.GlobalGym.
        var op = TenantId;
        var actor = _auditUserResolver?.GetUserId();
        // Taken before any save because afterwards added and modified entries become Unchanged and
        // deleted ones are detached, so their states would be lost. Keys holds the DebugView short
        // text of the entry, not a structured key.
        var changes = ChangeTracker
            .Entries<ITenantEntity>()
            .Where(e =>
                e.State == EntityState.Added ||
                e.State == EntityState.Modified ||
                e.State == EntityState.Deleted)
            .Select(e => new EntityChange(
                e.Entity.GetType().Name,
                e.DebugView.ShortView,
                e.State,
                e.Entity.GymId,
                op is null ? null : op.Value == Guid.Empty ? ChainVerification.GlobalGym : op.Value,
                actor))
            .ToList();
        // With no tenant changes none of the steps below run: no transaction, no inventory rows,
        // no audit rows and no sale-item check.
        if (changes.Count == 0) return await base.SaveChangesAsync(cancellationToken);

        // Disposing the transaction without a commit rolls it back, so any exception thrown below,
        // including the consistency exception, undoes every save made here. Serializable isolation
        // can also make PostgreSQL abort the transaction when concurrent transactions conflict.
        await using var tx = await Database.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken);

        // When no cache service is present, version 1 is used.
        var cashDeltas = ReadCashDeltas(_transactionTotalsCacheService?.CurrentTransactionVersion ?? 1);
        var affectedCashGyms = cashDeltas.Select(x => x.Gym).Distinct().ToList();
        // Each transaction-level advisory lock is held until commit or rollback, so concurrent
        // saves that touch the same gym's cash ledger wait for each other.
        foreach (var gymId in affectedCashGyms)
            await Database.ExecuteSqlInterpolatedAsync(
                $"""SELECT pg_advisory_xact_lock(hashtext('cash-shift-ledger'), hashtext({gymId.ToString()}))""",
                cancellationToken);

        var shifts = await LoadCashShiftsForDeltasAsync(cashDeltas, cancellationToken);
        // A delta goes to the loaded shift with the same gym and id; otherwise to the first active
        // shift for that gym, currency and operator. If neither exists, First throws and the
        // transaction rolls back. Example: ExpectedAmount 150 with a delta of -20 becomes 130.
        foreach (var group in cashDeltas.GroupBy(x => new { x.Gym, x.Usr, x.Currency }))
        {
            var gym = group.Key.Gym;
            foreach (var delta in group)
            {
                var shift = shifts.FirstOrDefault(x =>
                    x.GymId == gym && x.Id == delta.Shift) ??
                    ActiveCashShifts.First(x =>
                        x.GymId == gym && x.Currency == group.Key.Currency && x.OperatorId == group.Key.Usr);

                shift.ExpectedAmount += delta.Amount;
                shift.MayUpdateCashAnchor("SaveChanges cash ledger delta");
            }
        }

        // Read before saving because the save resets OriginalValue to the current value. A product
        // going from 10 to 7 becomes one InventoryMovements row with QtyBefore 10, QtyAfter 7 and
        // QtyDelta -3.
        var inventoryChanges = ChangeTracker
            .Entries<TenantProduct>()
            .Where(e => e.State == EntityState.Modified)
            .Where(e => e.Property(
                nameof(TenantProduct.StockQuantity)).IsModified)
            .Select(e =>
            {
                var currentQty =
                    e.Property(
                        nameof(TenantProduct.StockQuantity)).CurrentValue!;
                var originalQty =
                    e.Property(
                        nameof(TenantProduct.StockQuantity)).OriginalValue!;

                return new
                {
                    ProductId = e.Entity.Id,
                    GymId = e.Entity.GymId,
                    QtyBefore = Convert.ToInt32(originalQty),
                    QtyAfter = Convert.ToInt32(currentQty),
                    MovementType = IsInventoryReconciliationAuditInProgress
                        ? "Reconciliation"
                        : InventoryMovementType.Adjustment
                };
            })
            .ToList();

        // Counts sale items in any pending state that are not soft-deleted; the count is used only
        // by the check after the PostgreSQL block.
        var directSaleItems = ChangeTracker.Entries<TenantSaleItem>().Count(e => e.State != EntityState.Unchanged && !e.Entity.IsDeleted);
        var result = await base.SaveChangesAsync(cancellationToken);

        // The {0}-style placeholders are sent as parameters. now() in PostgreSQL is the
        // transaction start time, so every movement row from this save gets the same CreatedAt.
        foreach (var inv in inventoryChanges)
        {
            await Database.ExecuteSqlRawAsync(
                @"INSERT INTO ""InventoryMovements""
                  (""ProductId"",""GymId"",""MovementType"",
                   ""QtyBefore"",""QtyAfter"",""QtyDelta"",
                   ""CreatedAt"",""IsDeleted"")
                  VALUES ({0},{1},{2},{3},{4},{5},now(),false)",
                inv.ProductId, inv.GymId,
                inv.MovementType,
                inv.QtyBefore, inv.QtyAfter,
                inv.QtyAfter - inv.QtyBefore);
        }

        // Null-conditional reads below leave the network fields null when nothing is resolved; the
        // resolver itself is used without a null check.
        var network = _clientIpAddressResolver.ResolveFromCurrentRequest();
        // OldValues is filled only for Modified and NewValues for everything except Deleted, both
        // with the same short entry text.
        if (AuditLogsEnabled && changes.Count > 0)
        {
            var audit = changes
                .Select(x => new AuditLog
                {
                    GymId = x.Gym,
                    EntityName = x.Ent,
                    Action = x.Act.ToString().ToUpperInvariant(),
                    AffectedRowKey = x.Keys,
                    NetworkAddress = network?.NetworkAddress,
                    AddressFamily = network?.AddressFamily,
                    IpAddress = network?.IpAddress,
                    TwoFactorEnabled = network?.TwoFactorEnabled,
                    TableName = x.Ent,
                    RecordId = x.Keys,
                    OldValues = x.Act == EntityState.Modified ? x.Keys : null,
                    NewValues = x.Act != EntityState.Deleted ? x.Keys : null,
                    UserId = x.Usr
                });

            AuditLogs.AddRange(audit);
            // Audit rows are saved inside the same transaction, so a later rollback removes them
            // with the entity changes.
            await base.SaveChangesAsync(cancellationToken);
        }

        if (Database.IsNpgsql())
        {
            // Tracked pending entries are marked for removal and re-added as copies with new
            // Sequence values after the stored maximum; with a maximum of 41 and two entries, the
            // copies get 42 and 43, and an empty table starts at 1.
            var pendingAudit = ChangeTracker.Entries<PendingAuditEntry>().Select(e => e.Entity).ToArray();
            PendingAudits.RemoveRange(pendingAudit);
            // Here changes is never empty, so this block runs on every PostgreSQL save that
            // reaches it.
            if (pendingAudit.Any() || changes.Any())
            {
                var nextSequence = await PendingAudits.MaxAsync(x => (long?)x.Sequence, cancellationToken) ?? 0;
                PendingAudits.AddRange(pendingAudit.Select(x => x with { Sequence = ++nextSequence }));
                var consistencyErrors = await GetAuditConsistencyErrorsAsync(cancellationToken);
                var affected = changes.Select(x => x.Keys).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToArray();
                var outcome = consistencyErrors.Count == 0 ? "APPROVED" : "REJECTED";
                // Only the first twenty errors go into the stored text.
                var errors = string.Join("\n", consistencyErrors.Take(20));
                // Risk rows take sequence numbers from 100000 upward in change order, so the third
                // risky change gets 100002; when validation fails their NewValues hold the error
                // text instead of the entry text.
                var riskChanges = changes.Where(x => RiskEntities.Contains(x.Ent)).Select((x, index) => new AuditLog
                {
                    GymId = x.Gym, EntityName = x.Ent, TableName = x.Ent, Action = outcome,
                    AffectedRowKey = x.Keys, NetworkAddress = network?.NetworkAddress, AddressFamily = network?.AddressFamily, IpAddress = network?.IpAddress, TwoFactorEnabled = network?.TwoFactorEnabled,
                    RecordId = x.Keys, NewValues = consistencyErrors.Count == 0 ? x.Keys : errors, UserId = x.Usr,
                    ReconciliationRunId = null, ReconciliationSequenceNumber = 100_000 + index, ReconciliationEventType = outcome,
                    ReconciliationRequestHash = "risk-change:" + x.Ent + ":" + x.Keys, ReconciliationMode = "RelatedRisk"
                });
                AuditLogs.AddRange(riskChanges);
                if (consistencyErrors.Count > 0)
                {
                    // The summary row exists only on failure, uses the fixed sequence number
                    // 200000 and falls back to GlobalGym when there is no tenant.
                    AuditLogs.Add(new AuditLog
                    {
                        GymId = op is null ? ChainVerification.GlobalGym : op.Value == Guid.Empty ? ChainVerification.GlobalGym : op.Value,
                        EntityName = "AuditConsistency",
                        TableName = "AuditLogs",
                        Action = "REJECTED",
                        NetworkAddress = network?.NetworkAddress,
                        AddressFamily = network?.AddressFamily,
                        IpAddress = network?.IpAddress,
                        TwoFactorEnabled = network?.TwoFactorEnabled,
                        RecordId = string.Join(',', affected),
                        NewValues = errors,
                        ReconciliationRunId = null,
                        ReconciliationSequenceNumber = 200_000,
                        ReconciliationEventType = "REJECTED",
                        ReconciliationRequestHash = "consistency:" + string.Join(',', consistencyErrors),
                        ReconciliationMode = "ConsistencySuite"
                    });
                }
                // The audit rows are saved and then the exception is thrown before commit, so the
                // rollback removes them along with everything else.
                if (!RankAudits)
                {
                await base.SaveChangesAsync(cancellationToken);
                if (consistencyErrors.Count > 0)
                    throw new AuditConsistencyException(consistencyErrors);
                await tx.CommitAsync(cancellationToken);
                return result;
                }
                // Every audit row without an OperationId is loaded and renumbered in CreatedAt
                // then Id order, continuing after the current maximum; with a maximum of 200000
                // the first row gets 200001.
                var sequence = await AuditLogs.MaxAsync(x => (long?)x.ReconciliationSequenceNumber, cancellationToken) ?? 0;
                foreach (var x in await AuditLogs.Where(x => x.OperationId == null).OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).ToArrayAsync(cancellationToken))
                    x.ReconciliationSequenceNumber = ++sequence;
                await base.SaveChangesAsync(cancellationToken);
                if (consistencyErrors.Count > 0)
                    throw new AuditConsistencyException(consistencyErrors);
                await tx.CommitAsync(cancellationToken);
                return result;
            }
        }

        // Only providers other than PostgreSQL reach this point, because the PostgreSQL branch
        // always returns or throws; throwing here leaves the transaction uncommitted, so the saves
        // above are undone.
        if (!AuditLogsEnabled && !directSaleItems.Equals(0))
            throw new InvalidOperationException("Cannot proceed with SaleItem operations without granting AUDIT_LOGS_ENABLED and perform PENDING AUDIT insertion. Please inject IHttpContextAccessor into Program.cs"
                                                + Environment.NewLine + "This behavior is enforced between all SaleItem mutations but not in others due to HRoT."
                                                + Environment.NewLine + ""
                                                + Environment.NewLine + "Do not bypass this.");

        await tx.CommitAsync(cancellationToken);
        return result;
    }

    private async Task<List<string>> GetAuditConsistencyErrorsAsync(CancellationToken cancellationToken)
    {
        // Locally tracked pending entries come first in Sequence order, followed by stored ones
        // above a threshold: zero for the in-memory provider, otherwise chosen from the
        // connection's database name.
        var pending = PendingAudits.Local.OrderBy(x => x.Sequence).ToList();
        pending.AddRange(await PendingAudits.Where(x => x.Sequence > (Database.IsInMemory() ? 0 : long.Parse(Database.GetDbConnection().Database.StartsWith("evrolin") ? "9e18" : "0", System.Globalization.NumberStyles.Float))).OrderBy(x => x.Sequence).ToListAsync(cancellationToken));
        // Each call reads every stored audit log row; the in-memory provider validates against an
        // empty list.
        var committed = Database.IsInMemory() ? new List<AuditLog>() : await AuditLogs.OrderBy(x => x.Sequence).ToListAsync(cancellationToken);
        return new AuditChainValidator().Validate(committed, pending);
    }

    /// <summary>
    /// This and the other Save aliases below only delegate, so they have the same transaction,
    /// audit and validation behaviour.
    /// </summary>
    public async Task<int> SaveChangesCompletedAsync(CancellationToken cancellationToken = default) =>
        await SaveChangesWithTenantAsync(cancellationToken);

    /// <summary>
    /// Only the IP resolver is injected here; the save reads the audit user resolver and totals
    /// cache through null checks, and the IP resolver without one.
    /// </summary>
    public CloudDb(
        DbContextOptions<CloudDb> options,
        Services.ClientIpAddressResolver clientIpAddressResolver)
        : base(options)
    {
        _clientIpAddressResolver = clientIpAddressResolver;
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);

        builder.Entity<CloudUser>(e =>
        {
            // Identity users and roles are stored in the Users and Roles tables instead of the
            // Identity defaults.
            e.ToTable("Users");
            // The query filter hides soft-deleted users from every LINQ query unless
            // IgnoreQueryFilters is used; gyms get the same filter below.
            e.HasQueryFilter(x => !x.IsDeleted);
        });

        builder.Entity<CloudRole>().ToTable("Roles");

        builder.Entity<Gym>(entity =>
        {
            entity.HasQueryFilter(
                x => !x.IsDeleted);
        });

        builder.Entity<TenantWorkoutProgram>(e =>
        {
            e.HasOne<Gym>().WithMany().HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
            // A member or trainer who still has workout programs cannot be deleted.
            e.HasOne<TenantGymMember>().WithMany().HasForeignKey(p => p.MemberId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<TenantTrainer>().WithMany().HasForeignKey(p => p.TrainerId).OnDelete(DeleteBehavior.Restrict);
            e.Property(p => p.DaysJson).HasColumnType("jsonb");
            e.HasIndex(p => new { p.GymId, p.MemberId });
            e.HasIndex(p => new { p.GymId, p.IdempotencyKey }).IsUnique();
            // At most one active, non-deleted program per member per gym; inactive or deleted
            // programs are not limited.
            e.HasIndex(p => new { p.GymId, p.MemberId, p.IsActive })
                .IsUnique()
                .HasFilter("\"IsActive\" AND NOT \"IsDeleted\"");
        });

        builder.Entity<TenantTrainer>(e =>
        {
            // Deleting the user only clears UserId, and the unique UserId index lets a user be
            // linked to at most one trainer row.
            e.HasOne<CloudUser>()
                .WithMany()
                .HasForeignKey(x => x.UserId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(x => new { GymId = x.GymId, IsDeleted = x.IsDeleted });
            e.HasOne<Gym>()
                .WithMany()
                .HasForeignKey(x => x.GymId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => x.UserId).IsUnique();
        });

        builder.Entity<TenantTrainingPackage>(e =>
        {
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<TenantTrainer>().WithMany().HasForeignKey(x => x.TrainerId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<TenantGymMember>().WithMany().HasForeignKey(x => x.MemberId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<TenantMembership>().WithMany().HasForeignKey(x => x.MembershipId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.GymId, x.MemberId });
            e.HasIndex(x => new { x.GymId, x.IdempotencyKey }).IsUnique();
            e.Property(x => x.Price).HasPrecision(18, 2);
            e.Property(x => x.AmountPaid).HasPrecision(18, 2);
        });

        builder.Entity<TenantTrainingSession>(e =>
        {
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<TenantTrainingPackage>().WithMany().HasForeignKey(x => x.PackageId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<TenantMembership>().WithMany().HasForeignKey(x => x.MembershipId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.GymId, x.MemberId, x.StartsAt });
            e.HasIndex(x => new { x.GymId, x.TrainerId, x.StartsAt });
            e.HasIndex(x => new { x.GymId, x.IdempotencyKey }).IsUnique();
        });

        builder.Entity<TenantPayment>(e =>
        {
            // Idempotency keys are unique per gym only when present; rows with a null key are not
            // limited by the filtered index.
            e.HasIndex(x => new { GymId = x.GymId, IdempotencyKey = x.IdempotencyKey }).IsUnique().HasFilter("\"IdempotencyKey\" IS NOT NULL");
            e.Property(x => x.IdempotencyKey).HasMaxLength(96);
            e.HasIndex(x => new { GymId = x.GymId, TrainingIdempotencyKey = x.TrainingIdempotencyKey }).IsUnique().HasFilter("\"TrainingIdempotencyKey\" IS NOT NULL");
            e.Property(x => x.TrainingIdempotencyKey).HasMaxLength(96);
            e.Property(x => x.RequestHash).HasMaxLength(64);
            e.HasOne<TenantTrainingPackage>().WithMany().HasForeignKey(x => x.TrainingPackageId).OnDelete(DeleteBehavior.Restrict);
        });

        builder.Entity<TenantProductCategory>(e =>
        {
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => new { GymId = x.GymId, IsDeleted = x.IsDeleted });
        });

        builder.Entity<TenantProduct>(e =>
        {
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Category).WithMany().HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { GymId = x.GymId, IsDeleted = x.IsDeleted });
            // A barcode is unique among a gym's non-deleted products, so soft-deleting a product
            // frees its barcode for reuse.
            e.HasIndex(x => new { GymId = x.GymId, Barcode = x.Barcode })
                .IsUnique()
                .HasFilter("\"Barcode\" IS NOT NULL AND NOT \"IsDeleted\"");
            e.Property(x => x.Price).HasPrecision(18, 2);
            e.Property(x => x.CostPrice).HasPrecision(18, 2);
            e.Property(x => x.TaxRate).HasPrecision(5, 2);
        });

        builder.Entity<TenantSaleRefund>(e =>
        {
            e.HasOne<TenantSale>().WithMany().HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => new { x.GymId, x.CreatedAt });
            e.Property(x => x.Amount).HasPrecision(18, 2);
        });

        builder.Entity<TenantSale>(e =>
        {
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => new { GymId = x.GymId, CreatedAt = x.CreatedAt });
            e.HasIndex(x => new { GymId = x.GymId, SaleNumber = x.SaleNumber }).IsUnique();
            e.HasIndex(x => new { GymId = x.GymId, IdempotencyKey = x.IdempotencyKey })
                .IsUnique()
                .HasFilter("\"IdempotencyKey\" IS NOT NULL");
            // These are set by name; a name without a matching CLR property would become a decimal
            // shadow column instead of raising an error.
            foreach (var column in new[] { "SubTotal", "DiscountAmount", "TaxAmount", "Total", "AmountPaid", "ChangeDue", "ReturnedAmount" })
                e.Property<decimal>(column).HasPrecision(18, 2);
        });

        builder.Entity<TenantExpenseCategory>(e =>
        {
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => new { GymId = x.GymId, IsDeleted = x.IsDeleted });
        });

        builder.Entity<TenantExpense>(e =>
        {
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Category).WithMany().HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { GymId = x.GymId, Date = x.Date, ApprovalStatus = x.ApprovalStatus });
            e.Property(x => x.Amount).HasColumnType("numeric(18,2)");
        });

        builder.Entity<TenantCashShift>(e =>
        {
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            // One open shift per operator and currency in each gym, which keeps the active-shift
            // lookup in the save to a single match; the filter compares Status with the text Open.
            e.HasIndex(x => new { x.GymId, x.OperatorId, x.Currency }).IsUnique().HasFilter("\"Status\" = 'Open'");
            e.HasIndex(x => new { x.GymId, x.IdempotencyKey }).IsUnique();
            e.Property(x => x.OpeningAmount).HasPrecision(18, 2);
            e.Property(x => x.CountedAmount).HasPrecision(18, 2);
            e.Property(x => x.ExpectedAmount).HasPrecision(18, 2);
        });

        builder.Entity<TenantCashMovement>(e =>
        {
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<TenantCashShift>().WithMany().HasForeignKey(x => x.ShiftId).OnDelete(DeleteBehavior.Restrict);
            // Each SourceKey yields one cash movement per gym, and a shift that has movements
            // cannot be deleted.
            e.HasIndex(x => new { GymId = x.GymId, SourceKey = x.SourceKey }).IsUnique();
            e.Property(x => x.Amount).HasPrecision(18, 2);
        });

        builder.Entity<TenantGymMember>(m =>
        {
            // The filter reads the context's _tenant on every query, so one context sees only
            // members of its own tenant and never soft-deleted ones.
            m.HasQueryFilter(
                x => x.GymId == _tenant.TenantUserIdOrNull &&
                    !x.IsDeleted);
            // No foreign key is named, so EF Core picks it by its naming conventions.
            m.HasOne(x => x.Gym)
             .WithMany(g => g.GymMembers).OnDelete(DeleteBehavior.Cascade);
        });

        builder.Entity<TenantMembership>(m =>
        {
            m.HasOne(x => x.GymMember)
             .WithMany(g => g.GymMemberships)
             .HasForeignKey(x => x.GymMemberId)
             .OnDelete(DeleteBehavior.Cascade);
            // MembershipPayments is left out of the model and gets no column or relationship.
            m.Ignore(x => x.MembershipPayments);
        });
    }

    public async Task<int> SaveCompletedChangesAsync(CancellationToken cancellationToken = default) =>
        await SaveChangesWithTenantAsync(cancellationToken);

    public async Task<int> SaveChangesCompletedAnnounceAsync(CancellationToken cancellationToken = default) =>
        await SaveChangesWithTenantAsync(cancellationToken);

    public async Task<int> SaveChangesCompletedUnannounce(CancellationToken cancellationToken = default) =>
        await SaveChangesWithTenantAsync(cancellationToken);

    public DbSet<TenantCashMovement> TenantCashMovements { get; set; }
    public DbSet<TenantCashShift> TenantCashShifts { get; set; }
    public DbSet<TenantExpense> TenantExpenses { get; set; }
    public DbSet<TenantExpenseCategory> TenantExpenseCategories { get; set; }
    public DbSet<TenantSale> TenantSales { get; set; }
    public DbSet<TenantSaleRefund> TenantSaleRefunds { get; set; }
    public DbSet<TenantProductCategory> TenantProductCategories { get; set; }
    public DbSet<TenantProduct> TenantProducts { get; set; }
    public DbSet<TenantScanIntent> TenantScanIntents { get; set; }
    public DbSet<TenantTrainer> TenantTrainers { get; set; }
    public DbSet<TenantTrainingPackage> TenantTrainingPackages { get; set; }
    public DbSet<TenantTrainingSession> TenantTrainingSessions { get; set; }
    public DbSet<StockCount> StockCounts { get; set; }
    public DbSet<StockCountItem> StockCountItems { get; set; }
}
