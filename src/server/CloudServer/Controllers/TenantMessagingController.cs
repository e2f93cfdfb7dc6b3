/*
 * Gym-scoped endpoints for WhatsApp messaging: reading and writing the gym's account
 * configuration, copying the provider's templates into local rows, paging the gym's outbound
 * messages, queueing a message, and cancelling one. Writes run inside a database transaction that
 * first takes PostgreSQL transaction-scoped advisory locks, which are released on commit or
 * rollback. Two lock keys are used: one folded from the gym id's bytes (configuration write and
 * Queue), and one hashed from "messaging:" plus the gym id (Sync, Queue and Cancel). Queue takes
 * both, so it waits on each of the other writers. Queue only accepts templates synced within the
 * last 24 hours, and Cancel only acts on rows still in status "Queued".
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Integrations.WhatsApp;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>Gym-scoped WhatsApp configuration, templates, and queued sends.</summary>
[ApiController]
[Route("cloud-api/tenant/communications")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public sealed class TenantMessagingController(CloudDb db, WhatsAppRegistry registry,
    WhatsAppProvider provider, IConfiguration config, IAuditService audit) : TenantBaseController(db)
{
    /// <summary>
    /// BranchManager and Reception pass the class-level role check but are refused the owner-only
    /// writes and see null account identifiers.
    /// </summary>
    private bool Owner => User.IsInRole("SuperAdmin") || User.IsInRole("GymOwner");

    [HttpGet("configuration")]
    public async Task<IActionResult> Configuration()
    {
        var configuration = await registry.Get(Db, GymId).ConfigureAwait(false);
        // Non-owners learn only whether a configuration exists, its version and the sending flags.
        // providerReady needs both settings non-blank, and their values are never echoed.
        return Ok(new
        {
            isConfigured = configuration != null,
            apiVersion = Owner ? configuration?.ApiVersion : null,
            businessAccountId = Owner ? configuration?.BusinessAccountId : null,
            phoneNumberId = Owner ? configuration?.PhoneNumberId : null,
            version = configuration?.Version ?? 0,
            sendingEnabled = config.GetValue<bool>("WhatsApp:EnableSending"),
            providerReady = !string.IsNullOrWhiteSpace(config["WhatsApp:AppSecret"]) &&
                !string.IsNullOrWhiteSpace(config["WhatsApp:VerifyToken"])
        });
    }

    /// <summary>The token is accepted once and never returned by any endpoint.</summary>
    [HttpPut("configuration")]
    public async Task<IActionResult> Configuration(WhatsAppConfigurationDto dto)
    {
        if (!Owner) return Forbid();
        await using var tx = await Db.Database.BeginTransactionAsync().ConfigureAwait(false);
        var gymBytes = GymId.ToByteArray();
        // Folds the 16-byte gym id into one 64-bit key by XOR-ing its two 8-byte halves. Queue
        // takes the same key, so it and this write run one at a time for a gym.
        await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})",
            BitConverter.ToInt64(gymBytes, 0) ^ BitConverter.ToInt64(gymBytes, 8)).ConfigureAwait(false);
        var enabled = config.GetValue<bool>("WhatsApp:EnableSending");
        // Evidence is loaded only when sending is enabled and the caller's id, as a string, equals
        // the configured approver id; otherwise Upsert receives null.
        var evidence = enabled && CurrentUser.GetUserId()!.Value.ToString() == config["WhatsApp:ApproverOperatorId"]
            ? await Db.SystemSettings.SingleOrDefaultAsync(s => s.Key == "WhatsApp:LiveSendEvidence")
                .ConfigureAwait(false)
            : null;
        // When Upsert reports false the method returns 409 without committing, and disposing the
        // transaction rolls it back.
        if (!await registry.Upsert(Db, GymId, CurrentUser.GetUserId()!.Value, dto.ApiVersion,
                dto.BusinessAccountId, dto.PhoneNumberId, dto.AccessToken, enabled, evidence).ConfigureAwait(false))
            return Conflict(new { error = "تغيّر حساب الربط أثناء الحفظ؛ أعد التحميل" });
        await Db.SaveChangesAsync().ConfigureAwait(false);
        await tx.CommitAsync().ConfigureAwait(false);
        return NoContent();
    }

    /// <summary>
    /// Returns at most 500 non-deleted templates for the gym, ordered by name.
    /// </summary>
    [HttpGet("templates")]
    public async Task<IActionResult> Templates() => Ok(await Db.TenantMessageTemplates.AsNoTracking()
        .Where(t => t.GymId == GymId && !t.IsDeleted).OrderBy(t => t.Name).Take(500)
        .Select(t => new { t.Id, t.Name, t.Language, t.Body, t.ParameterCount, t.SyncedAt })
        .ToListAsync().ConfigureAwait(false));

    [HttpPost("templates/sync")]
    public async Task<IActionResult> Sync(CancellationToken ct)
    {
        if (!Owner) return Forbid();
        var configuration = await registry.Get(Db, GymId).ConfigureAwait(false);
        if (configuration == null) return Conflict(new { error = "أكمل إعداد حساب واتساب أولًا" });
        IReadOnlyList<ProviderTemplate> templates;
        // The provider call runs before any transaction, so no lock is held during the network
        // request. Cancellation still propagates; any other failure becomes a 502.
        try { templates = await provider.Templates(configuration, GymId, ct).ConfigureAwait(false); }
        catch (Exception) when (!ct.IsCancellationRequested)
        { return StatusCode(StatusCodes.Status502BadGateway, new { error = "لم ينجح التحقق من القوالب الرسمية؛ راجع بيانات حساب واتساب. لم تُرسل أي رسالة." }); }
        await using var tx = await Db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        await Db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"messaging:" + GymId}))", ct).ConfigureAwait(false);
        // Re-reads the configuration under the lock. If its version differs from the one used for
        // the provider call, or it was removed, the fetched list is discarded with a 409.
        var current = await registry.Get(Db, GymId, ct).ConfigureAwait(false);
        if (current?.Version != configuration.Version)
            return Conflict(new { error = "تغير حساب الربط أثناء المزامنة؛ أعد المحاولة" });
        // Loads deleted rows too, so a template that reappears at the provider gets its old row
        // and Id back.
        var existing = await Db.TenantMessageTemplates.Where(t => t.GymId == GymId).ToListAsync(ct)
            .ConfigureAwait(false);
        // Marks every row deleted first; the loop revives the ones the provider returned, so
        // templates missing from the list stay soft-deleted.
        existing.ForEach(t => t.IsDeleted = true);
        var now = DateTime.UtcNow;
        // DistinctBy keeps the first entry for each (Name, Language) pair, so a repeated pair
        // cannot add two new rows.
        foreach (var t in templates.DistinctBy(t => (t.Name, t.Language)))
        {
            var row = existing.SingleOrDefault(x => x.Name == t.Name && x.Language == t.Language);
            if (row == null)
            {
                row = new TenantMessageTemplate { GymId = GymId, Name = t.Name, Language = t.Language };
                Db.TenantMessageTemplates.Add(row);
            }
            row.ProviderTemplateId = t.ProviderId;
            row.Body = t.Body;
            row.ParameterCount = t.ParameterCount;
            // Every synced row shares one timestamp; Queue rejects a template once this is more
            // than 24 hours old.
            row.SyncedAt = now;
            row.IsDeleted = false;
        }
        await Db.SaveChangesAsync(ct).ConfigureAwait(false);
        // The logged and returned count is the provider list's length before duplicates are
        // removed.
        await audit.Log("communications.templates.sync", "gym", GymId, null, new { templates.Count }, GymId)
            .ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return Ok(new { count = templates.Count, syncedAt = now });
    }

    [HttpGet("messages")]
    public async Task<IActionResult> Messages(int skip = 0, int take = 50)
    {
        var rows = Db.TenantOutboundMessages.AsNoTracking()
            .Where(m => m.GymId == GymId && !m.IsDeleted);
        var total = await rows.CountAsync().ConfigureAwait(false);
        // Id breaks ties between equal CreatedAt values so pages don't overlap. A negative skip
        // becomes 0, and take is clamped, e.g. 500 gives 100 and 0 gives 1.
        var page = await rows.OrderByDescending(m => m.CreatedAt)
            .ThenByDescending(m => m.Id)
            .Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 100))
            .Select(m => new
            {
                m.Id, m.MemberId,
                MemberName = Db.TenantMembers.Where(x => x.Id == m.MemberId && x.GymId == GymId)
                    .Select(x => x.FullName).FirstOrDefault(),
                m.TemplateName, m.Language, m.Status, m.StatusReason, m.ProviderMessageId,
                m.CreatedAt, m.ProviderUpdatedAt
            }).ToListAsync().ConfigureAwait(false);
        return Ok(new { total, items = page });
    }

    /// <summary>Idempotent per RequestId.</summary>
    [HttpPost("messages")]
    public async Task<IActionResult> Queue(QueueMessageDto dto)
    {
        // Allows up to 10 parameters, an empty array included; each must be non-blank, at most 500
        // characters and free of control characters.
        if (dto.RequestId == Guid.Empty || dto.Parameters == null || dto.Parameters.Length > 10 ||
            dto.Parameters.Any(p => string.IsNullOrWhiteSpace(p) || p.Length > 500 ||
                p.Any(char.IsControl)))
            return BadRequest(new { error = "راجع معرّف العملية ومتغيرات الرسالة" });
        var operatorId = CurrentUser.GetUserId()!.Value;
        // Uppercase hex SHA-256 of the request's content with the phone normalized. A retry under
        // the same RequestId with equal content matches; different content does not.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new { GymId, operatorId, dto.MemberId,
                dto.TemplateId, dto.Parameters, dto.ConsentVersion,
                PhoneNumber = PhoneNumbers.Normalize(dto.PhoneNumber) }))));
        await using var tx = await Db.Database.BeginTransactionAsync().ConfigureAwait(false);
        var gymBytes = GymId.ToByteArray();
        await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})",
            BitConverter.ToInt64(gymBytes, 0) ^ BitConverter.ToInt64(gymBytes, 8)).ConfigureAwait(false);
        // Takes the second key as well, after the folded one. This serializes the request with
        // Sync and Cancel too, and with other Queue calls.
        await Db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"messaging:" + GymId}))").ConfigureAwait(false);
        // Ignores query filters because message ids are global. A row from another gym or a
        // soft-deleted row still blocks reuse of the RequestId.
        var prior = await Db.TenantOutboundMessages.IgnoreQueryFilters()
            .SingleOrDefaultAsync(m => m.Id == dto.RequestId).ConfigureAwait(false);
        if (prior != null)
        {
            // Counts as a duplicate only for the same gym and hash while the member still exists
            // undeleted. The stored status is then returned with duplicate=true; any other case
            // gets 409.
            var sameIntent = prior.GymId == GymId && prior.RequestHash == hash &&
                await Db.TenantMembers.AnyAsync(m =>
                    m.Id == prior.MemberId && m.GymId == GymId && !m.IsDeleted).ConfigureAwait(false);
            return !sameIntent ? Conflict(new { error = "معرّف العملية مستخدم" })
                : Ok(new { prior.Id, prior.Status, duplicate = true });
        }
        var member = await Db.TenantMembers.SingleOrDefaultAsync(m =>
            m.Id == dto.MemberId && m.GymId == GymId && !m.IsDeleted).ConfigureAwait(false);
        if (member == null) return NotFound();
        var consent = await Db.TenantCommunicationConsents.SingleOrDefaultAsync(c =>
            c.GymId == GymId && c.MemberId == member.Id).ConfigureAwait(false);
        var phone = PhoneNumbers.Normalize(member.PhoneNumber);
        // A null consent fails the opt-in test first, which stops evaluation before the later
        // consent fields are read. The consent version, consent phone snapshot and supplied number
        // must all match the member's current normalized phone.
        if (member.Status != "Active" || !PhoneNumbers.MessagingNumber(phone) ||
            consent?.WhatsAppOptIn != true || consent.Version != dto.ConsentVersion ||
            consent.PhoneSnapshot != phone || PhoneNumbers.Normalize(dto.PhoneNumber) != phone)
            return Conflict(new { error = "راجع موافقة العضو للرقم الحالي قبل تجهيز الرسالة" });
        var template = await Db.TenantMessageTemplates.SingleOrDefaultAsync(t =>
            t.Id == dto.TemplateId && t.GymId == GymId && !t.IsDeleted).ConfigureAwait(false);
        var configuration = await registry.Get(Db, GymId).ConfigureAwait(false);
        // For example, a template synced 25 hours ago, or one expecting 3 parameters when 2 were
        // sent, gets a 409.
        if (configuration == null || template == null || template.SyncedAt < DateTime.UtcNow.AddHours(-24) ||
            template.ParameterCount != dto.Parameters.Length)
            return Conflict(new { error = "زامن القوالب الرسمية وراجع عدد المتغيرات" });
        // At most 500 messages per gym may sit in "Queued"; filtered rows are counted too.
        if (await Db.TenantOutboundMessages.IgnoreQueryFilters().CountAsync(m =>
            m.GymId == GymId && m.Status == "Queued").ConfigureAwait(false) >= 500)
            return Conflict(new { error = "قائمة الإرسال ممتلئة؛ راجع العمليات المعلقة" });
        // Id is the RequestId, so a retry finds this row at the lookup above. The template body,
        // phone, consent version and sender id are copied so later syncs or configuration edits
        // don't change this row. Status is left at the entity's initial value.
        var message = new TenantOutboundMessage
        {
            Id = dto.RequestId, GymId = GymId, MemberId = member.Id, OperatorId = operatorId,
            TemplateId = template.Id, TemplateName = template.Name,
            TemplateBodySnapshot = template.Body, Language = template.Language,
            ParametersJson = JsonSerializer.Serialize(dto.Parameters),
            PhoneSnapshot = phone, ConsentVersion = consent.Version,
            SenderPhoneId = configuration.PhoneNumberId, RequestHash = hash
        };
        Db.TenantOutboundMessages.Add(message);
        await Db.SaveChangesAsync().ConfigureAwait(false);
        await audit.Log("communications.queue", "message", message.Id,
            null, new { message.MemberId, message.TemplateId, message.Status }, GymId)
            .ConfigureAwait(false);
        // Committing last releases both advisory locks.
        await tx.CommitAsync().ConfigureAwait(false);
        return Ok(new { message.Id, message.Status, duplicate = false });
    }

    /// <summary>Only rows that never entered the sender's exclusive lifecycle can be cancelled.</summary>
    [HttpPost("messages/{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id)
    {
        await using var tx = await Db.Database.BeginTransactionAsync().ConfigureAwait(false);
        // Takes the same key as Sync and Queue, so a message being queued or checked there cannot
        // be cancelled at the same time.
        await Db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"messaging:" + GymId}))").ConfigureAwait(false);
        var message = await Db.TenantOutboundMessages.SingleOrDefaultAsync(m =>
            m.Id == id && m.GymId == GymId).ConfigureAwait(false);
        if (message == null) return NotFound();
        // Cancelling an already cancelled message returns 200 again, and any status other than
        // "Queued" gets 409.
        if (message.Status == "Cancelled") return Ok();
        if (message.Status != "Queued")
            return Conflict(new { error = "انتهت مرحلة الانتظار؛ لا يمكن إلغاء رسالة بدأ إرسالها" });
        message.Status = "Cancelled";
        message.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync().ConfigureAwait(false);
        await audit.Log("communications.cancel", "message", message.Id, null, null, GymId)
            .ConfigureAwait(false);
        await tx.CommitAsync().ConfigureAwait(false);
        return Ok();
    }
}
