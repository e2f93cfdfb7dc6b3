/*
 * Checks, before a replica batch is accepted, that each foreign key in the touched tables points
 * to an existing parent in the same gym. For each distinct table in the batch it finds the EF Core
 * entity mapped to that table in the cloud schema. It then runs EXISTS queries over the rows
 * picked out by the Scope condition for the table's Specs entry. A first pass covers a fixed list
 * of column-to-parent pairs, and a second pass covers each single-column foreign key whose parent
 * is in Tables and has a GymId. Any hit throws a 403.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql;

namespace CloudServer.Desktop;

public sealed partial class OfflineReplication
{
    private async Task ValidateReplicaReferencesAsync(
        NpgsqlConnection c, ReplicaBatch batch, Guid gym, CancellationToken ct)
    {
        foreach (var table in batch.Rows.Select(r => r.Table).Distinct())
        {
            // Single throws unless exactly one entity type maps to this table in the cloud schema.
            var entity = Db.Model.GetEntityTypes().Single(e =>
                Microsoft.EntityFrameworkCore.RelationalEntityTypeExtensions.GetTableName(e)
                    == table
                && Microsoft.EntityFrameworkCore
                    .RelationalEntityTypeExtensions.GetSchema(e) == "cloud");
            var store = StoreObjectIdentifier.Table(table, "cloud");

            // A pair is queried only when a real single-column foreign key on that column leads to
            // that parent table and the parent has a GymId property. CategoryId depends on the
            // table: from TenantProducts it targets TenantProductCategories, from any other table
            // TenantExpenseCategories.
            foreach (var relation in new Dictionary<string, string>
            {
                ["MemberId"] = "TenantGymMembers",
                ["PlanId"] = "TenantPlans",
                ["MembershipId"] = "TenantMemberships",
                ["TrainerId"] = "TenantTrainers",
                ["TrainingPackageId"] = "TenantTrainingPackages",
                ["PackageId"] = "TenantTrainingPackages",
                ["SessionId"] = "TenantClassSessions",
                ["ProductId"] = "TenantProducts",
                ["SaleId"] = "TenantSales",
                ["PurchaseId"] = "TenantPurchases",
                ["ExpenseId"] = "TenantExpenses",
                ["RuleId"] = "TenantRecurringExpenses",
                ["EquipmentId"] = "TenantEquipment",
                ["SettlementId"] = "TenantCommissionSettlements",
                ["EntryId"] = "TenantCommissionEntries",
                ["ShiftId"] = "TenantCashShifts",
                ["SupplierId"] = "TenantSuppliers",
                ["LeadId"] = "TenantLeads",
                ["ConvertedMemberId"] = "TenantGymMembers",
                ["BranchId"] = "GymBranches",
                ["StockBranchId"] = "GymBranches",
                ["FromBranchId"] = "GymBranches",
                ["ToBranchId"] = "GymBranches",
                ["OpeningBranchId"] = "GymBranches",
                ["AccessHomeBranchId"] = "GymBranches",
                ["VisitBranchId"] = "GymBranches",
                ["CategoryId"] = table == "TenantProducts"
                    ? "TenantProductCategories"
                    : "TenantExpenseCategories"
            }.Where(x => entity.GetForeignKeys().Any(f =>
                f.Properties.Count == 1 && f.PrincipalKey.Properties.Count == 1
                && f.Properties[0].Name == x.Key
                && Microsoft.EntityFrameworkCore
                    .RelationalEntityTypeExtensions.GetTableName(f.PrincipalEntityType)
                        == x.Value
                && f.PrincipalEntityType.FindProperty("GymId") is not null)))
            {
                // The LEFT JOIN flags a non-null reference whose parent row is missing (p."Id" is
                // null) or belongs to a different gym; the gym Id is bound as a parameter.
                await using var cmd = new NpgsqlCommand($"""
SELECT EXISTS(SELECT 1 FROM cloud.{Q(table)} t LEFT JOIN cloud.{Q(relation.Value)} p ON p."Id"=t.{Q(relation.Key)} WHERE {Scope(Specs.Single(s => s.Table == table), "t")} AND t.{Q(relation.Key)} IS NOT NULL AND (p."Id" IS NULL OR p."GymId"<>@gym))
""", c);
                cmd.Parameters.AddWithValue("gym", gym);
                // EXISTS yields one boolean, and true means at least one offending row.
                if ((bool)(await cmd.ExecuteScalarAsync(ct))!)
                    throw new OfflineRequestException(
                        403, "Sync relationship crosses gym scope or refers to a missing record", "offline_request_rejected");
            }

            // This pass is driven by the EF model, and its column names come from the store
            // mapping rather than being assumed to be "Id".
            foreach (var key in entity.GetForeignKeys().Where(f =>
                f.Properties.Count == 1 && f.PrincipalKey.Properties.Count == 1))
            {
                var principalTable = Microsoft.EntityFrameworkCore
                    .RelationalEntityTypeExtensions.GetTableName(key.PrincipalEntityType);
                // Parent tables outside Tables, or with no GymId property, are not checked in this
                // pass.
                if (!Tables.Contains(principalTable)
                    || key.PrincipalEntityType.FindProperty("GymId") is null)
                    continue;
                var child = Microsoft.EntityFrameworkCore.RelationalPropertyExtensions
                    .GetColumnName(key.Properties[0], store);
                var parent = Microsoft.EntityFrameworkCore.RelationalPropertyExtensions
                    .GetColumnName(key.PrincipalKey.Properties[0],
                        StoreObjectIdentifier.Table(principalTable!, "cloud"));
                await using var cmd = new NpgsqlCommand($"""
SELECT EXISTS(SELECT 1 FROM cloud.{Q(table)} t LEFT JOIN cloud.{Q(principalTable!)} p ON p.{Q(parent!)}=t.{Q(child!)} WHERE {Scope(Specs.Single(s => s.Table == table), "t")} AND t.{Q(child!)} IS NOT NULL AND (p.{Q(parent!)} IS NULL OR p."GymId"<>@gym))
""", c);
                cmd.Parameters.AddWithValue("gym", gym);
                if ((bool)(await cmd.ExecuteScalarAsync(ct))!)
                    throw new OfflineRequestException(
                        403, "Sync relationship crosses gym scope or refers to a missing record", "offline_request_rejected");
            }
        }
    }
}
