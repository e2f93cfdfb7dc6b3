/*
 * Builds a per-tenant daily close review for one calendar day in the tenant's configured time
 * zone. It totals payments, sales, refunds and approved expenses per currency, and records a close
 * as an audit entry. Build produces the view, a SHA-256 fingerprint over the view and raw rows,
 * and a target id derived from the gym and day. Get returns the current view beside the latest
 * recorded close for that day. Close requires the fingerprint the client last saw, runs under a
 * per-gym advisory lock in a serializable transaction, and skips writing when nothing changed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CloudServer.Controllers;

/// <summary>
/// مراجعة الإقفال اليومي داخل الخادم؛ دفعات/مبيعات/مردودات/مصروفات مُعتمدة بعملتها. التخزين delegated.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/daily-close")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantDailyCloseController : TenantBaseController
{
    private readonly IAuditService _audit;
    public TenantDailyCloseController(CloudDb db, IAuditService audit) : base(db) => _audit = audit;

    /// <summary>
    /// Walks the whole inner-exception chain, since the provider error can arrive wrapped; SQLSTATE
    /// 40001 is PostgreSQL's serialization failure.
    /// </summary>
    private static bool IsSerializationConflict(Exception error)
    {
        for (var item = error; item is not null; item = item.InnerException)
            if (item is PostgresException postgres && postgres.SqlState == "40001") return true;
        return false;
    }

    private async Task<(object view, string fingerprint, Guid targetId)?> Build(string? day)
    {
        // Falls back to "UTC" when the tenant has no settings row, and the next line also falls
        // back to UTC for an unknown zone id.
        var tzId = await Db.TenantSettings.Where(s => s.GymId == GymId && !s.IsDeleted).Select(s => s.Timezone).FirstOrDefaultAsync() ?? "UTC";
        TimeZoneInfo tz;
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(tzId); } catch { tz = TimeZoneInfo.Utc; }
        DateTime start;
        // Empty or "today" means the current local date in the tenant zone; anything else must be
        // exactly yyyy-MM-dd, and a parse failure returns null, which both callers turn into a
        // 400.
        if (string.IsNullOrEmpty(day) || day == "today") start = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Date;
        else if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) return null;
        // Local midnight is converted to UTC to give a half-open window; for a zone at UTC+3, the
        // day starts at 21:00 UTC of the previous date and ends 24 hours later.
        var utcStart = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(start.Date, DateTimeKind.Unspecified), tz);
        var utcEnd = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(start.Date.AddDays(1), DateTimeKind.Unspecified), tz);
        var receipts = await Db.TenantPayments.AsNoTracking()
            .Where(p => p.GymId == GymId && !p.IsDeleted && p.PaidAt >= utcStart && p.PaidAt < utcEnd).OrderBy(p => p.Id)
            .Select(p => new { p.Id, p.Amount, p.Currency, Method = p.Method }).ToListAsync();
        var sales = await Db.TenantSales.AsNoTracking()
            .Where(s => s.GymId == GymId && !s.IsDeleted && s.CreatedAt >= utcStart && s.CreatedAt < utcEnd).OrderBy(s => s.Id)
            .Select(s => new { s.Id, s.Total }).ToListAsync();
        var refunds = await Db.TenantSaleRefunds.AsNoTracking()
            .Where(s => s.GymId == GymId && !s.IsDeleted && s.CreatedAt >= utcStart && s.CreatedAt < utcEnd).OrderBy(s => s.Id)
            .Select(s => new { s.Id, s.Amount }).ToListAsync();
        // Expenses are matched on their Date against the plain calendar day at UTC midnight, not
        // the shifted window, and only those with ApprovalStatus 1 count.
        var expenseStart = DateTime.SpecifyKind(start.Date, DateTimeKind.Utc);
        var expenses = await Db.TenantExpenses.AsNoTracking()
            .Where(e => e.GymId == GymId && !e.IsDeleted && e.ApprovalStatus == 1 && e.Date >= expenseStart && e.Date < expenseStart.AddDays(1)).OrderBy(e => e.Id)
            .Select(e => new { e.Id, e.Amount, e.Currency }).ToListAsync();
        // IQD is always appended so totals holds at least one row even on an empty day; sorting
        // keeps the output, and so the fingerprint, stable.
        var currencies = receipts.Select(p => p.Currency).Concat(expenses.Select(e => e.Currency)).Append("IQD").Distinct().OrderBy(c => c).ToArray();
        var totals = currencies.Select(currency =>
        {
            var r = receipts.Where(p => p.Currency == currency).ToArray();
            var receiptTotal = r.Sum(p => p.Amount);
            // Sales and refunds carry no currency here, so they count only under IQD; e.g.
            // receipts 100, sales 50, refunds 10, expenses 20 give net 120.
            var salesTotal = currency == "IQD" ? sales.Sum(p => p.Total) : 0m;
            var refundTotal = currency == "IQD" ? refunds.Sum(p => p.Amount) : 0m;
            var expenseTotal = expenses.Where(e => e.Currency == currency).Sum(p => p.Amount);
            return new
            {
                currency, receipts = receiptTotal, paymentCount = r.Length, cash = r.Where(p => p.Method == "Cash").Sum(p => p.Amount),
                sales = salesTotal, refunds = refundTotal, expenses = expenseTotal, net = receiptTotal + salesTotal - refundTotal - expenseTotal
            };
        }).ToArray();
        var view = new
        {
            day = start.Date.ToString("yyyy-MM-dd"), tz.Id, totals, saleCount = sales.Count, refundCount = refunds.Count, expenseCount = expenses.Count
        };
        // Hashing the raw rows, each ordered by Id, means any added, removed or edited selected
        // field changes the fingerprint even when the totals match.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { view, receipts, sales, refunds, expenses }))));
        // The first 16 bytes of a hash of gym and day form a fixed Guid, so every close of the
        // same day shares one TargetId.
        var targetId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes($"{GymId}:{start:yyyy-MM-dd}"))[..16]);
        return (view, fingerprint, targetId);
    }

    [HttpGet]
    public async Task<IActionResult> Get(string? day)
    {
        // RepeatableRead gives all of Build's queries one snapshot; the transaction is never
        // committed because nothing is written.
        await using var tx = await Db.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);
        var current = await Build(day);
        if (current is null) return BadRequest(new { error = "تاريخ المراجعة غير صالح" });
        var last = await Db.AuditLogs.AsNoTracking().Where(a => a.GymId == GymId && a.Action == "daily.close" && a.TargetId == current.Value.targetId).OrderByDescending(a => a.CreatedAt).FirstOrDefaultAsync();
        var payload = last?.AfterJson is null ? (JsonElement?)null : JsonDocument.Parse(last.AfterJson).RootElement.Clone();
        // staleMatch is true only when a prior close exists and its stored fingerprint differs
        // from the current one.
        return Ok(new { current.Value.view, fingerprint = current.Value.fingerprint, at = last?.CreatedAt, last = payload, staleMatch = payload is not null && payload.Value.GetProperty("fingerprint").GetString() != current.Value.fingerprint });
    }

    [HttpPost]
    public async Task<IActionResult> Close(DailyCloseDto dto)
    {
        try
        {
            if (dto.Notes?.Length > 2000) return BadRequest(new { error = "الملاحظات طويلة جداً" });
            await using var tx = await Db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            // مزامنة مع القيود اليومية الأخرى؛ serializable يكشف أي دفعة مكتوبة أثناء الحساب.
            var key = GymId.ToByteArray();
            // XOR of the GymId's two 64-bit halves forms the lock key; the lock lasts until the
            // transaction ends, so closes for the same gym run one at a time.
            await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", BitConverter.ToInt64(key, 0) ^ BitConverter.ToInt64(key, 8));
            var current = await Build(dto.Day);
            if (current is null) return BadRequest(new { error = "تاريخ المراجعة غير صالح" });
            // A mismatch means the data moved since the client loaded it, so it must call Get
            // again before saving.
            if (dto.Fingerprint != current.Value.fingerprint) return Conflict(new { error = "تغيرت البيانات منذ فتح التقرير؛ حدث المراجعة قبل الحفظ" });
            var exact = await Db.AuditLogs.Where(a => a.GymId == GymId && a.Action == "daily.close" && a.TargetId == current.Value.targetId).OrderByDescending(a => a.CreatedAt).FirstOrDefaultAsync();
            // Repeating a close over unchanged data returns the existing entry with unchanged set
            // and writes nothing.
            if (exact?.AfterJson is not null && JsonDocument.Parse(exact.AfterJson).RootElement.GetProperty("fingerprint").GetString() == current.Value.fingerprint)
                return Ok(new { id = exact.Id, at = exact.CreatedAt, unchanged = true });
            // The stored payload keeps the fingerprint that Get and later Close calls read back
            // from AfterJson.
            await _audit.Log("daily.close", "daily-close", current.Value.targetId, null, new { fingerprint = current.Value.fingerprint, view = current.Value.view, notes = dto.Notes?.Trim() }, GymId);
            await tx.CommitAsync();
            return Ok(new { saved = true });
        }
        catch (Exception error) when (IsSerializationConflict(error))
        {
            // A serialization failure anywhere in the block, including at commit, becomes a 409
            // asking the user to refresh and retry.
            return Conflict(new { error = "تغيرت الحركة أثناء الإقفال؛ حدث المراجعة وأعد الحفظ" });
        }
    }
}
