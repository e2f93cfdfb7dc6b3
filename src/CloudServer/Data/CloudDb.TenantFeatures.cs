/*
 * Declares the entity sets for follow-ups, consent, inventory, the member portal, messaging,
 * purchasing, browser sessions and equipment, and maps them into the EF Core model. Each private
 * Configure method takes the model builder and sets unique and lookup indexes, column lengths,
 * check constraints and foreign keys to the principal tables. Most relationships are Restrict, so
 * a referenced row cannot be deleted while others point to it. Only the two session tables
 * cascade. The methods only take effect if they run while the model is being built. Equipment also
 * gets a query filter that reads this context's OperatorBranch each time a query runs.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using CloudServer.Helpers;
using CloudServer.Models.Entities;

namespace CloudServer.Data
{
    public partial class CloudDb : IdentityDbContext<CloudUser, CloudRole, Guid>
    {
        // Staff follow-up log: one note per contact attempt.
        public DbSet<TenantMemberFollowUp> TenantMemberFollowUps => Set<TenantMemberFollowUp>();

        // Communication consent, one row per member/channel.
        public DbSet<TenantCommunicationConsent> TenantCommunicationConsents => Set<TenantCommunicationConsent>();
        /// <summary>
        /// HasDbFunction maps calls to PhoneNumbers.Normalize inside LINQ queries to
        /// cloud.cgym_canonical_phone, so they run in SQL instead of in memory. GetMethod by name
        /// throws AmbiguousMatchException if Normalize is overloaded. The null-forgiving operator
        /// assumes the method exists.
        /// </summary>
        private void ConfigureGrowth(ModelBuilder b)
        {
            // Maps PhoneNumbers.Normalize to the database function so SQL can compare normalized numbers.
            b.HasDbFunction(typeof(PhoneNumbers).GetMethod(nameof(PhoneNumbers.Normalize))!).HasName("cgym_canonical_phone").HasSchema("cloud");

            // Each entity's configuration is passed as a method that receives its
            // EntityTypeBuilder, so the detailed mapping sits in that method rather than in an
            // inline lambda.
            b.Entity<TenantMemberFollowUp>(ConfigureTenantMemberFollowUp);
            b.Entity<TenantCommunicationConsent>(ConfigureTenantCommunicationConsent);
        }

        // Inventory/stock management (per branch): opening-branch config, on-hand stock per
        // product per branch, the movement ledger and the transfer/adjust/count operation trail.
        public DbSet<TenantInventoryConfig> TenantInventoryConfigs => Set<TenantInventoryConfig>();
        public DbSet<TenantBranchStock> TenantBranchStocks => Set<TenantBranchStock>();
        public DbSet<TenantStockMovement> TenantStockMovements => Set<TenantStockMovement>();
        public DbSet<TenantStockOperation> TenantStockOperations => Set<TenantStockOperation>();
        /// <summary>
        /// Every relationship here uses HasOne&lt;T&gt;() with no navigation property. That creates
        /// only the foreign key constraint and leaves the entity classes without reference
        /// properties.
        /// </summary>
        private void ConfigureInventory(ModelBuilder b)
        {
            b.Entity<TenantInventoryConfig>(e =>
            {
                // One row per gym.
                e.HasIndex(x => x.GymId).IsUnique();

                // The opening branch is a foreign key to GymBranch, so a branch chosen as a gym's
                // opening branch cannot be deleted.
                e.HasOne<GymBranch>().WithMany()
                    .HasForeignKey(x => x.OpeningBranchId)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            // Because of the unique index, a second insert for the same gym, branch and product
            // fails. A stock change has to update the existing row, and an update that would push
            // Quantity outside 0 to 1000000 is rejected by the check constraint when the change is
            // saved.
            b.Entity<TenantBranchStock>(e =>
            {
                // One row per (branch, product).
                e.HasIndex(x => new { x.GymId, x.BranchId, x.ProductId }).IsUnique();

                // Products and branches that still have stock rows cannot be deleted.
                e.HasOne<TenantProduct>().WithMany()
                    .HasForeignKey(x => x.ProductId)
                    .OnDelete(DeleteBehavior.Restrict);
                e.HasOne<GymBranch>().WithMany()
                    .HasForeignKey(x => x.BranchId)
                    .OnDelete(DeleteBehavior.Restrict);

                // Quantity bounds are enforced in SQL as well.
                e.ToTable(t => t.HasCheckConstraint("CK_BranchStock_Quantity",
                    "\"Quantity\" >= 0 AND \"Quantity\" <= 1000000"));
            });

            // The unique index makes a replay of the same source, kind, product and branch fail on
            // insert. A retried write therefore cannot add a second ledger entry for the same
            // stock effect.
            b.Entity<TenantStockMovement>(e =>
            {
                // At most one movement per (source, kind, product, branch).
                e.HasIndex(x => new { x.SourceId, x.Kind, x.ProductId, x.BranchId }).IsUnique();
                // Backs the per-branch movement listing.
                e.HasIndex(x => new { x.GymId, x.BranchId, x.CreatedAt });

                e.HasOne<TenantProduct>().WithMany()
                    .HasForeignKey(x => x.ProductId)
                    .OnDelete(DeleteBehavior.Restrict);
                e.HasOne<GymBranch>().WithMany()
                    .HasForeignKey(x => x.BranchId)
                    .OnDelete(DeleteBehavior.Restrict);

                // Kind values longer than 32 characters and reasons longer than 500 do not fit the
                // columns.
                e.Property(x => x.Kind).HasMaxLength(32);
                e.Property(x => x.Reason).HasMaxLength(500);
            });

            b.Entity<TenantStockOperation>(e =>
            {
                // An operation can point to the operation it reverses. Restrict blocks deleting an
                // original while a reversal still references it.
                e.HasOne<TenantStockOperation>().WithMany()
                    .HasForeignKey(x => x.ReversalOfId)
                    .OnDelete(DeleteBehavior.Restrict);

                // Backs gym-wide listings of operations in time order.
                e.HasIndex(x => new { x.GymId, x.CreatedAt });

                e.Property(x => x.Kind).HasMaxLength(32);
                e.Property(x => x.RequestHash).HasMaxLength(64);

                e.HasOne<TenantProduct>().WithMany()
                    .HasForeignKey(x => x.ProductId)
                    .OnDelete(DeleteBehavior.Restrict);
                // A transfer refers to two branches through separate foreign keys. Neither branch
                // can be deleted while operations reference it.
                e.HasOne<GymBranch>().WithMany()
                    .HasForeignKey(x => x.FromBranchId)
                    .OnDelete(DeleteBehavior.Restrict);
                e.HasOne<GymBranch>().WithMany()
                    .HasForeignKey(x => x.ToBranchId)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            // A sale records the branch its stock was taken from.
            b.Entity<TenantSale>()
                .HasOne<GymBranch>().WithMany()
                .HasForeignKey(x => x.StockBranchId)
                .OnDelete(DeleteBehavior.Restrict);
        }
        // Member portal: a member's optional portal account and its sessions.
        public DbSet<TenantMemberAccount> TenantMemberAccounts => Set<TenantMemberAccount>();
        public DbSet<TenantMemberSession> TenantMemberSessions => Set<TenantMemberSession>();
        /// <summary>
        /// A portal account is optional per member, but each member has at most one. Sessions hang
        /// off accounts and are removed with them.
        /// </summary>
        private void ConfigureMemberPortal(ModelBuilder b)
        {
            b.Entity<TenantMemberAccount>(e =>
            {
                // One login per member; LoginCode unique; InviteHash unique when present.
                e.HasIndex(x => x.MemberId).IsUnique();
                // LoginCode is unique across the whole table, not per gym, so codes must not
                // collide between gyms.
                e.HasIndex(x => x.LoginCode).IsUnique();
                // The filter keeps null InviteHash values out of the index, so any number of
                // accounts can exist without a pending invite.
                e.HasIndex(x => x.InviteHash).IsUnique().HasFilter("\"InviteHash\" IS NOT NULL");

                e.Property(x => x.LoginCode).HasMaxLength(8);
                e.Property(x => x.InviteHash).HasMaxLength(64);
                e.Property(x => x.PasswordHash).HasMaxLength(512);

                // A member cannot be deleted while a portal account references them.
                e.HasOne<TenantGymMember>().WithMany()
                    .HasForeignKey(x => x.MemberId)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            b.Entity<TenantMemberSession>(e =>
            {
                // The unique index supports lookups by token hash and rejects a duplicate hash.
                e.HasIndex(x => x.TokenHash).IsUnique();
                // Supports finding or pruning one account's sessions by expiry.
                e.HasIndex(x => new { x.AccountId, x.ExpiresAt });

                e.Property(x => x.TokenHash).HasMaxLength(64);

                // Cascade: deleting an account removes its sessions.
                e.HasOne<TenantMemberAccount>().WithMany()
                    .HasForeignKey(x => x.AccountId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // A class booking can reference the membership it used. That membership cannot be
            // deleted while bookings point to it.
            b.Entity<TenantClassBooking>()
                .HasOne<TenantMembership>().WithMany()
                .HasForeignKey(x => x.MembershipId)
                .OnDelete(DeleteBehavior.Restrict);
        }
        // WhatsApp messaging: templates, outbound messages and delivery status events.
        public DbSet<TenantMessageTemplate> TenantMessageTemplates => Set<TenantMessageTemplate>();
        public DbSet<TenantOutboundMessage> TenantOutboundMessages => Set<TenantOutboundMessage>();
        public DbSet<WhatsAppStatusEvent> WhatsAppStatusEvents => Set<WhatsAppStatusEvent>();
        private void ConfigureMessaging(ModelBuilder b)
        {
            b.Entity<TenantMessageTemplate>(e =>
            {
                // One template per (gym, name, language).
                e.HasIndex(x => new { x.GymId, x.Name, x.Language }).IsUnique();

                // Longer names or bodies do not fit these columns.
                e.Property(x => x.Name).HasMaxLength(512);
                e.Property(x => x.Language).HasMaxLength(32);
                e.Property(x => x.ProviderTemplateId).HasMaxLength(100);
                e.Property(x => x.Body).HasMaxLength(6000);
            });

            b.Entity<TenantOutboundMessage>(ConfigureOutboundMessage);

            b.Entity<WhatsAppStatusEvent>(e =>
            {
                // Unique on the event hash.
                e.HasIndex(x => x.EventHash).IsUnique();
                // This index is not unique, so several status events can share one sender phone
                // and provider message id. This lets one message record multiple status updates.
                e.HasIndex(x => new { x.SenderPhoneId, x.ProviderMessageId });
                // Supports range queries over events by time.
                e.HasIndex(x => x.CreatedAt);

                e.Property(x => x.EventHash).HasMaxLength(64);
                e.Property(x => x.SenderPhoneId).HasMaxLength(32);
                e.Property(x => x.ProviderMessageId).HasMaxLength(300);
                e.Property(x => x.RecipientId).HasMaxLength(32);
                e.Property(x => x.Status).HasMaxLength(32);
            });
        }
        // Supplier register, purchase journal and supplier payments, by branch.
        public DbSet<TenantSupplier> TenantSuppliers => Set<TenantSupplier>();
        public DbSet<TenantPurchase> TenantPurchases => Set<TenantPurchase>();
        public DbSet<TenantSupplierPayment> TenantSupplierPayments => Set<TenantSupplierPayment>();
        /// <summary>
        /// The Currency default is set in the model. Under EF Core, inserting an expense whose
        /// Currency is null leaves the column out, and the database stores IQD.
        /// </summary>
        private void ConfigurePurchasing(ModelBuilder b)
        {
            b.Entity<TenantSupplier>(e =>
            {
                // This index is not unique, so two suppliers in a gym can share a name.
                e.HasIndex(x => new { x.GymId, x.Name });
                e.Property(x => x.Name).HasMaxLength(200);
                e.Property(x => x.Phone).HasMaxLength(32);
                e.Property(x => x.Address).HasMaxLength(500);
                e.Property(x => x.CreationHash).HasMaxLength(64);

                // A branch cannot be deleted while suppliers are assigned to it.
                e.HasOne<GymBranch>().WithMany()
                    .HasForeignKey(x => x.BranchId)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            b.Entity<TenantPurchase>(ConfigurePurchase);
            b.Entity<TenantSupplierPayment>(ConfigureSupplierPayment);

            // Expense currency (default IQD) and source kind columns.
            b.Entity<TenantExpense>().Property(x => x.Currency).HasMaxLength(8).HasDefaultValue("IQD");
            b.Entity<TenantExpense>().Property(x => x.SourceKind).HasMaxLength(32);
        }
        public DbSet<CloudBrowserSession> BrowserSessions => Set<CloudBrowserSession>();
        // Browser login sessions of cloud users.
        private void ConfigureSessions(ModelBuilder b)
        {
            // Browser sessions of cloud users, keyed explicitly on Id.
            b.Entity<CloudBrowserSession>(e =>
            {
                e.HasKey(x => x.Id);
                // Supports listing or expiring a user's sessions.
                e.HasIndex(x => new { x.UserId, x.ExpiresAt });

                e.Property(x => x.DeviceLabel).HasMaxLength(160);

                // Cascade: deleting a cloud user removes its sessions.
                e.HasOne<CloudUser>().WithMany()
                    .HasForeignKey(x => x.UserId)
                    .OnDelete(DeleteBehavior.Cascade);
            });
        }
        /// <summary>
        /// Receives the equipment builder directly. The query filter captures this context
        /// instance, so OperatorBranch is read when each query runs, not when the model is built.
        /// Queries can bypass it only with IgnoreQueryFilters.
        /// </summary>
        private void ConfigureEquipment(EntityTypeBuilder<TenantEquipment> e)
        {
            // Serial numbers are unique per gym; soft-deleted rows release theirs.
            e.HasIndex(x => new { x.GymId, x.BranchId, x.NextServiceAt });
            // The filter means the unique index ignores null serials and soft-deleted rows. Two
            // live rows with serial A in the same gym conflict, but a deleted row with serial A
            // and a live one do not.
            e.HasIndex(x => new { x.GymId, x.SerialNumber }).IsUnique()
                .HasFilter("\"SerialNumber\" IS NOT NULL AND NOT \"IsDeleted\"");

            // Values must fit these lengths. Notes allow up to 2000 characters.
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.SerialNumber).HasMaxLength(100);
            e.Property(x => x.Status).HasMaxLength(32);
            e.Property(x => x.Notes).HasMaxLength(2000);
            e.Property(x => x.CreationHash).HasMaxLength(64);

            // A null OperatorBranch sees every row; otherwise only that branch's equipment.
            e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
        }
    }
}
