using System.ComponentModel.DataAnnotations;
using CloudServer.Controllers;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Security.Claims;

namespace CloudServer.Controllers;

/// <summary>
/// سجلّ فحوص القبول: كل فحص يُسجّل كحدث تدقيق ‎(ux.acceptance)‎ مرة واحدة لكل مُعرّف.
/// التسجيل مسموح حسب دور السيناريو، والقراءة للمديرين كاملة ولغيرهم فحوصهم فقط.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/acceptance")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer,Trainer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public sealed class TenantAcceptanceController : TenantBaseController
{
    private readonly IAuditService _audit;

    public TenantAcceptanceController(CloudDb db, IAuditService audit) : base(db)
    {
        _audit = audit;
    }

    /// <summary>
    /// Throws if neither the NameIdentifier claim nor the sub claim holds a GUID.
    /// </summary>
    private Guid Actor => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)
        ?? User.FindFirstValue("sub")!);

    private bool Manager => User.IsInRole("SuperAdmin") || User.IsInRole("GymOwner")
        || User.IsInRole("BranchManager");

    /// <summary>
    /// ‏آخر 100 فحص: المديرون يرون فحوص الجميع، وغيرهم فحوصهم فقط.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        var rows = await Db.AuditLogs.AsNoTracking()
            .Where(x => x.GymId == GymId && x.Action == "ux.acceptance"
                && (Manager || x.ActorUserId == Actor))
            .OrderByDescending(x => x.CreatedAt).Take(100)
            .Select(x => new { x.Id, x.CreatedAt, x.ActorUserId, x.AfterJson }).ToListAsync();
        // Deserialization runs in memory after the query, because JsonConvert cannot be translated
        // to SQL.
        return Ok(rows.Select(x => new
        {
            x.Id, x.CreatedAt, x.ActorUserId,
            data = JsonConvert.DeserializeObject<AcceptanceDto>(x.AfterJson),
        }));
    }

    [HttpPost]
    public async Task<IActionResult> Save(AcceptanceDto dto)
    {
        // Unknown scenarios map to false, so they get 403 rather than 400, and caccess is for
        // managers only.
        bool allowed = dto.Scenario switch
        {
            "registration" or "renewal" or "attendance" => Manager || User.IsInRole("Reception"),
            "finance" => Manager || User.IsInRole("Accountant"),
            "training" => Manager || User.IsInRole("Trainer"),
            "caccess" => Manager,
            _ => false,
        };
        if (!allowed) return Forbid();
        // RequestId is the deduplication key, so the empty GUID is refused.
        if (dto.RequestId == Guid.Empty
            || dto.Outcome is not ("passed" or "failed"))
            return BadRequest(new { message = "نتيجة الفحص غير صالحة" });

        // تطبيع الملاحظة قبل المقارنة والتخزين حتى لا تُعدّ مسافة زائدة فحصاً مختلفاً.
        dto = dto with { Notes = dto.Notes?.Trim() };

        using var tx = await Db.Database.BeginTransactionAsync();
        // قفل استشاري للنادي حتى نهاية المعاملة: يمنع تسجيل الفحص نفسه مرتين بطلبين متزامنين.
        var gk = GymId.ToByteArray();
        // Folds the 16-byte gym id into one 64-bit lock key by XORing its halves; gyms that share
        // a key just wait on each other.
        await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})",
            BitConverter.ToInt64(gk, 0) ^ BitConverter.ToInt64(gk, 8));
        // المقارنة والتخزين تتمان على الشكل المطبَّع (dto): قراءتها من الطلب الخام
        // توهم أن "منتهية " الأصلية مختلفة عن "منتهية" المسجّلة، فيسمح بسطر ثان
        // ويكسر التفرد على السجل الإداري إذا أعيد الإرسال.
        var actor = Actor;
        // The lock keeps at most one row per RequestId, which SingleOrDefaultAsync relies on,
        // since it throws on two.
        var previous = await Db.AuditLogs.SingleOrDefaultAsync(x =>
            x.GymId == GymId && x.Action == "ux.acceptance" && x.TargetId == dto.RequestId);
        if (previous != null)
        {
            // إعادة الإرسال بنفس مُعرّف الفحص تُقبل فقط إن طابقت العامل والنتيجة
            // المحفوظين، وإلا يُطلب فحص جديد.
            if (previous.ActorUserId != actor
                || previous.AfterJson != JsonConvert.SerializeObject(dto))
                return Conflict(new { message = "الفحص محفوظ بنتيجة أخرى؛ ابدأ فحصاً جديداً" });
            // Returning before commit disposes the transaction, which rolls it back and releases
            // the lock; nothing was written.
            return Ok(new { auditId = previous.Id, duplicate = true });
        }
        await _audit.Log("ux.acceptance", "acceptance", dto.RequestId, null, dto, GymId);
        // The transaction-scoped advisory lock is released here, at commit.
        await tx.CommitAsync();
        return Ok(new { logged = true });
    }
}

public record AcceptanceDto(Guid RequestId, [Required] string Scenario,
    [Required] string Outcome, [Range(1, 86400)] int DurationSeconds,
    [MaxLength(2000)] string? Notes);
