using System;
using System.Linq;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CloudServer.Data
{
    public partial class CloudDb : IdentityDbContext<CloudUser, CloudRole, Guid>
    {
        /// <summary>
        /// Receives the entity builder for outbound messages and applies indexes, column limits,
        /// optional links and a branch-scoped query filter to it.
        /// </summary>
        private void ConfigureOutboundMessage(EntityTypeBuilder<TenantOutboundMessage> e) {
                    
        
        e.HasIndex(x => new { x.GymId, x.CreatedAt });

        e.HasIndex(x => new { x.Status, x.CreatedAt });

        // The filter limits uniqueness to rows that have a provider id. Any number of messages
        // without one can coexist, but a repeated provider id is rejected.
        e.HasIndex(x => x.ProviderMessageId).IsUnique().HasFilter(
            "\"ProviderMessageId\" IS NOT NULL"
        );

        e.Property(x => x.TemplateBodySnapshot).HasMaxLength(6000);

        e.Property(x => x.TemplateName).HasMaxLength(512);
        e.Property(x => x.Language).HasMaxLength(32);
        e.Property(x => x.PhoneSnapshot).HasMaxLength(32);
        e.Property(x => x.SenderPhoneId).HasMaxLength(32);
        e.Property(x => x.Status).HasMaxLength(32);

        e.Property(x => x.ProviderMessageId).HasMaxLength(300);
        e.Property(x => x.StatusReason).HasMaxLength(500);
        e.Property(x => x.RequestHash).HasMaxLength(64);

        // SetNull keeps a message when its member or template is deleted and empties the link
        // instead of removing the record.
        e.HasOne<TenantGymMember>().WithMany().HasForeignKey(x => x.MemberId)
            .OnDelete(DeleteBehavior.SetNull);

        e.HasOne<TenantMessageTemplate>().WithMany().HasForeignKey(x => x.TemplateId)
            .OnDelete(DeleteBehavior.SetNull);

        // With OperatorBranch set, a message is returned only if its member belongs to the same
        // gym and that branch. Messages with a null MemberId match no member and stay hidden. A
        // null OperatorBranch shows every message.
        e.HasQueryFilter(x =>
            OperatorBranch == null
            || TenantMembers.Any(m =>
                m.Id == x.MemberId
                && m.GymId == x.GymId
                && m.BranchId == OperatorBranch));
    
        }

        private void ConfigurePurchase(EntityTypeBuilder<TenantPurchase> e) {
                    
        
        // Rejects a second purchase with the same reference from the same supplier, gym and
        // currency. The same reference in another currency is accepted, and purchases without a
        // reference are not checked.
        e.HasIndex(x => new { x.GymId, x.SupplierId, x.Currency, x.SupplierReference })
            .IsUnique()
            .HasFilter("\"SupplierReference\" IS NOT NULL");

        e.HasIndex(x => new { x.GymId, x.BranchId, x.ReceivedAt });

        e.HasOne<TenantSupplier>().WithMany().HasForeignKey(x => x.SupplierId)
            .OnDelete(DeleteBehavior.SetNull);
        e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId)
            .OnDelete(DeleteBehavior.SetNull);

        // Precision 18 with scale 2 stores up to 16 digits before the point, so 1234.5 is kept as
        // 1234.50.
        e.Property(x => x.Total).HasPrecision(18, 2);
        e.Property(x => x.DeliveryCost).HasPrecision(18, 2);
        e.Property(x => x.Currency).HasMaxLength(8);
        e.Property(x => x.SupplierName).HasMaxLength(200);
        e.Property(x => x.SupplierReference).HasMaxLength(100);
        e.Property(x => x.Status).HasMaxLength(32);
        e.Property(x => x.RequestHash).HasMaxLength(64);
        e.Property(x => x.ReversalHash).HasMaxLength(64);
        e.Property(x => x.ReversalReason).HasMaxLength(500);

        // A purchase whose BranchId is null, including after its branch was deleted, never equals
        // a set OperatorBranch, so branch operators don't see it.
        e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
    
        }

        private void ConfigureSupplierPayment(EntityTypeBuilder<TenantSupplierPayment> e) {
                    
        
        e.HasIndex(x => x.ExpenseId).IsUnique();
        e.HasIndex(x => new { x.GymId, x.PurchaseId });

        e.HasOne<TenantPurchase>().WithMany().HasForeignKey(x => x.PurchaseId)
            .OnDelete(DeleteBehavior.SetNull);

        e.HasOne<TenantExpense>().WithMany().HasForeignKey(x => x.ExpenseId)
            .OnDelete(DeleteBehavior.SetNull);

        e.Property(x => x.Currency).HasMaxLength(8);
        e.Property(x => x.Amount).HasPrecision(18, 2);
        e.Property(x => x.RequestHash).HasMaxLength(64);

        e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
    
        }

        /// <summary>
        /// Positional record, so two instances with the same seven values compare equal.
        /// </summary>
        private record CashDelta(Guid Gym, Guid? Branch, string Currency,
           decimal Amount, string Kind, Guid Source, string Version);
    }
}
