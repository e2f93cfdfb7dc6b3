/*
 * Sends one queued WhatsApp message for a gym in two phases under advisory locks. Dispatch first
 * claims the message, but only if it is still Queued and every precondition still holds. It
 * commits either Blocked or Dispatching before any network call. The provider is then called with
 * no transaction open. A second transaction writes the outcome only if the row is still
 * Dispatching. Apply merges provider status events into a message and also replays events that
 * arrived before the outcome was stored.
 */
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Integrations.WhatsApp;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.AspNetCore.Identity;

namespace CloudServer.Services;

/// <summary>
/// Executes a committed WhatsApp attempt outside the business request transaction.
/// The send is re-validated and claimed under advisory locks, the provider is called after that claim
/// is committed, and the outcome is recorded in a separate transaction.
/// </summary>
public sealed class TenantMessagingService
{
    CloudDb db; WhatsAppRegistry registry; WhatsAppProvider provider; Microsoft.Extensions.Configuration.IConfiguration config;

    public TenantMessagingService(CloudDb db, WhatsAppRegistry registry, WhatsAppProvider provider,
        Microsoft.Extensions.Configuration.IConfiguration config)
    { this.db = db; this.registry = registry; this.provider = provider; this.config = config; }

    /// <summary>
    /// Orders forward progress; every other status, including Queued, Dispatching, Failed, Blocked
    /// and Unknown, ranks 0.
    /// </summary>
    public static int Rank(string status) => status switch
    { "Accepted" => 1, "Sent" => 2, "Delivered" => 3, "Read" => 4, _ => 0 };

    /// <summary>
    /// Events for a different sender, provider id or recipient are ignored; the recipient is
    /// compared after forcing one leading plus, so 123 and +123 both match a +123 snapshot.
    /// </summary>
    public static void Apply(TenantOutboundMessage message, WhatsAppStatusEvent status)
    {
        if (status.SenderPhoneId != message.SenderPhoneId || status.ProviderMessageId != message.ProviderMessageId ||
            "+" + status.RecipientId.TrimStart('+') != message.PhoneSnapshot) return;
        // Failure wins only before Delivered and only if it is not older than the last provider
        // update, so a late failure cannot undo a confirmed delivery.
        if (status.Status == "Failed" && Rank(message.Status) < Rank("Delivered") &&
            (message.ProviderUpdatedAt == null || status.ProviderTimestamp >= message.ProviderUpdatedAt))
        {
            message.Status = "Failed";
            message.StatusReason = "أبلغ مزود واتساب بفشل الرسالة";
            message.ProviderUpdatedAt = status.ProviderTimestamp;
            return;
        }
        // An older event below Delivered cannot revive a failed message, but a newer Sent event
        // can because Failed ranks 0: failed at 10 then Sent at 12 gives Sent.
        if (message.Status == "Failed" && Rank(status.Status) < Rank("Delivered") &&
            status.ProviderTimestamp < message.ProviderUpdatedAt) return;
        // Status only moves forward and Accepted never overwrites: Sent to Delivered (rank 2 to 3)
        // applies, Read to Sent does not.
        var changesMessage = Rank(status.Status) > Rank(message.Status) &&
            status.Status is "Sent" or "Delivered" or "Read";
        if (changesMessage)
        {
            message.Status = status.Status; message.StatusReason = null;
            message.ProviderUpdatedAt = status.ProviderTimestamp;
        }
    }

    public async Task Dispatch(Guid gym, Guid id, CancellationToken ct = default)
    {
        TenantOutboundMessage? message;
        WhatsAppConfiguration? channel;
        // Unless sending is enabled and both secrets are set, the message is left in its current
        // state.
        if (config.GetValue<bool>("WhatsApp:EnableSending") &&
            !string.IsNullOrWhiteSpace(config["WhatsApp:AppSecret"]) &&
            !string.IsNullOrWhiteSpace(config["WhatsApp:VerifyToken"]))
        {
            await using var transaction = await db.Database.BeginTransactionAsync(ct);
            // The first lock key XORs the gym id's two 64-bit halves; the second hashes a per-gym
            // messaging key that the outcome phase also takes.
            var k = gym.ToByteArray();
            await db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})",
                new object[] { BitConverter.ToInt64(k, 0) ^ BitConverter.ToInt64(k, 8) }, ct);
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"SELECT pg_advisory_xact_lock(hashtext({"messaging:" + gym.ToString()}))", ct);
            message = await db.TenantOutboundMessages.IgnoreQueryFilters()
                .SingleOrDefaultAsync(m => m.GymId == gym && m.Id == id && m.Status == "Queued", ct);
            // Only a Queued row can be claimed, so a concurrent second dispatch finds nothing and
            // returns, and its uncommitted transaction is rolled back on disposal.
            if (message is null) return;
            channel = await registry.Get(db, gym, ct);
            var member = await db.TenantMembers.IgnoreQueryFilters()
                .SingleOrDefaultAsync(m => m.GymId == gym && m.Id == message.MemberId && !m.IsDeleted && m.Status == "Active", ct);
            var consent = await db.TenantCommunicationConsents.IgnoreQueryFilters()
                .SingleOrDefaultAsync(c => c.GymId == gym && c.MemberId == message.MemberId, ct);
            var template = await db.TenantMessageTemplates
                .SingleOrDefaultAsync(t => t.GymId == gym && t.Id == message.TemplateId && !t.IsDeleted, ct);
            var user = await db.Users.SingleOrDefaultAsync(u => u.Id == message.OperatorId && u.IsActive, ct);
            var roles = await db.UserRoles.Join(db.Roles, ur => ur.RoleId, r => r.Id,
                (ur, r) => new { ur, r }).Where(x => x.ur.UserId == message.OperatorId).Select(x => x.r.Name!).ToListAsync(ct);
            // The operator must be unlocked and be a super admin, the gym owner, or branch staff
            // of this gym whose branch is unset or matches the member's branch.
            var operatorValid = user is not null &&
                (user.LockoutEnd == null || user.LockoutEnd <= DateTimeOffset.UtcNow) && (
                user.Scope == "super_admin" && roles.Contains("SuperAdmin") ||
                user.Scope == "gym_owner" && user.GymId == gym && roles.Contains("GymOwner") ||
                user.Scope == "gym_owner" && user.GymId == gym &&
                roles.Any(r => r is "BranchManager" or "Reception") &&
                (user.BranchId == null || user.BranchId == member?.BranchId));
            // Only the subscription with the latest end date decides licensing, with the newest
            // created winning ties, and it must be Active and current.
            var subscription = await db.Subscriptions.AsNoTracking()
                .Where(s => s.GymId == gym && !s.IsDeleted).OrderByDescending(s => s.EndsAt).ThenByDescending(s => s.CreatedAt)
                .FirstOrDefaultAsync(ct);
            var active = await db.Gyms.AnyAsync(g => g.Id == gym && g.IsActive && !g.IsDeleted, ct) &&
                subscription is { Status: SubscriptionStatus.Active } &&
                subscription.StartsAt <= DateTime.UtcNow && subscription.EndsAt > DateTime.UtcNow;
            // The template must have been synced within the last 24 hours and still match the
            // name, language and body captured at queue time.
            var currentTemplate = template is not null && template.SyncedAt >= DateTime.UtcNow.AddHours(-24) &&
                template.Body == message.TemplateBodySnapshot && template.Name == message.TemplateName &&
                template.Language == message.Language;
            var channelAccount = channel is not null && channel.PhoneNumberId == message.SenderPhoneId;
            if (member is null || consent is not { WhatsAppOptIn: true } ||
                consent.Version != message.ConsentVersion || consent.PhoneSnapshot != message.PhoneSnapshot ||
                PhoneNumbers.Normalize(member.PhoneNumber) != message.PhoneSnapshot || channel is null ||
                !channelAccount || template is null || !currentTemplate || !operatorValid || !active)
            {
                // A failed check is committed as Blocked so the message does not stay Queued.
                message.Status = "Blocked"; message.StatusReason =
                    "تغيرت الموافقة أو العضو أو صلاحية المشغّل أو القالب أو حساب الربط أو الترخيص";
                await db.SaveChangesAsync(ct); await transaction.CommitAsync(ct); return;
            }
            // Committing Dispatching releases the locks, so no transaction is held during the
            // provider call.
            message.Status = "Dispatching"; message.DispatchStartedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct); await transaction.CommitAsync(ct);
        }
        else return;

        string outcome; string? providerId;
        // Any exception becomes Unknown with no provider id, and the message is not resent.
        try { (outcome, providerId) = await provider.Send(channel!, gym, message, ct); }
        catch (Exception) { outcome = "Unknown"; providerId = null; }
        // No cancellation token is passed here, so a cancelled caller still records what the
        // provider returned.
        await using var write = await db.Database.BeginTransactionAsync(CancellationToken.None);
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"whatsapp-status-events"}))", CancellationToken.None);
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"messaging:" + gym.ToString()}))", CancellationToken.None);
        // Reloading picks up changes made while no lock was held; if the row has left Dispatching,
        // nothing is written.
        await db.Entry(message).ReloadAsync(); if (message.Status == "Dispatching")
        {
            message.Status = outcome;
            message.ProviderMessageId = providerId; message.UpdatedAt = DateTime.UtcNow;
            message.StatusReason = outcome switch {
                "Unknown" => "نتيجة الإرسال غير مؤكدة؛ لم تُجرَ إعادة إرسال آلية لتجنب التكرار",
                "Failed" => "رفض مزود واتساب الطلب", _ => null };
            if (providerId is not null)
            {
                // Status events stored before the provider id was recorded are replayed through
                // Apply, oldest first, at most 100.
                var events = await db.WhatsAppStatusEvents.Where(e => e.SenderPhoneId == message.SenderPhoneId &&
                    e.ProviderMessageId == providerId).OrderBy(e => e.ProviderTimestamp).Take(100).ToListAsync();
                foreach (var status in events) Apply(message, status);
            }
            await db.SaveChangesAsync(); await write.CommitAsync();
        }
    }
}
