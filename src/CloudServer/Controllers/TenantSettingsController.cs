/*
 * Serves a gym's branding and contact settings through an anonymous read by gym id, an
 * authenticated read for the caller's gym, and an authenticated create-or-update. The write
 * validates timezone, colours and logo, then takes a per-gym advisory lock inside a transaction
 * before looking up the row, so concurrent saves run one after another. A shared helper turns
 * blank strings into null on both the validation and save paths, and an audit entry is written
 * before commit.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using CloudServer.Filters;
using CloudServer.Models.Entities;
using CloudServer.Data;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

// การตั้งค่ายิม (TenantSettings) ระดับคลาวด์
[ApiController]
[Route("cloud-api/tenant/settings")]
[SwaggerGroup("tenant")]
public class TenantSettingsController : TenantBaseController
{
    private readonly IAuditService _audit;

    public TenantSettingsController(CloudDb db, IAuditService audit) : base(db)
    {
        _audit = audit;
    }

    // Endpoint นี้ AllowAnonymous + เป็นการ *อ่าน* เท่านั้น → ไม่เปิดช่องเขียน/แก้
    [HttpGet("public/{gymId:guid}")]
    [AllowAnonymous]
    public async Task<IActionResult> GetPublic(Guid gymId)
    {
        // Soft-deleted rows count as absent and give 404; this response leaves out gymCode and the
        // timestamps that Get returns.
        var s = await Db.TenantSettings.FirstOrDefaultAsync(x => x.GymId == gymId && !x.IsDeleted);
        if (s is null) return NotFound();
        return Ok(new
        {
            gymId = s.GymId,
            logoUrl = s.LogoUrl,
            primaryColor = s.PrimaryColor,
            accentColor = s.AccentColor,
            nameOverride = s.NameOverride,
            addressLine = s.AddressLine,
            phoneNumber = s.PhoneNumber,
            whatsApp = s.WhatsApp,
            openHours = s.OpenHours,
            timezone = s.Timezone
        });
    }

    [HttpGet]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception,Accountant,Viewer")]
    [TenantScope("gym_owner")]
    public async Task<IActionResult> Get()
    {
        var s = await Db.TenantSettings.FirstOrDefaultAsync(x => x.GymId == GymId && !x.IsDeleted);

        // Only GymCode is projected; gym is null when the gym is missing or soft-deleted, so
        // gymCode comes back null.
        var gym = await Db.Gyms.Where(g => g.Id == GymId && !g.IsDeleted)
            .Select(g => new { g.GymCode }).FirstOrDefaultAsync();

        // A gym with no settings row still gets 200 with the same fields set to null, so clients
        // need no 404 branch.
        if (s is null)
            return Ok(new
            {
                gymId = GymId,
                gymCode = gym?.GymCode,
                logoUrl = (string?)null, primaryColor = (string?)null, accentColor = (string?)null,
                nameOverride = (string?)null, addressLine = (string?)null, phoneNumber = (string?)null,
                whatsApp = (string?)null, openHours = (string?)null, timezone = (string?)null
            });

        return Ok(new
        {
            gymId = s.GymId,
            gymCode = gym?.GymCode,
            logoUrl = s.LogoUrl,
            primaryColor = s.PrimaryColor,
            accentColor = s.AccentColor,
            nameOverride = s.NameOverride,
            addressLine = s.AddressLine,
            phoneNumber = s.PhoneNumber,
            whatsApp = s.WhatsApp,
            openHours = s.OpenHours,
            timezone = s.Timezone,
            createdAt = s.CreatedAt,
            updatedAt = s.UpdatedAt
        });
    }

    [HttpPut]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
    [TenantScope("gym_owner")]
    public async Task<IActionResult> Upsert([FromBody] TenantSettingsDto dto)
    {
        // ตรวจ timezone แบบ IANA — รองรับทั้ง Windows ("SE Asia Standard Time")
        // และ Linux ("Asia/Bangkok")
        var timezone = NullIfWhitespace(dto.Timezone);
        // Whitespace-only input becomes null and skips the check; anything else must resolve
        // through TimeZoneInfo on the server, otherwise 400.
        if (timezone is not null && !TimeZoneInfo.TryFindSystemTimeZoneById(timezone, out _))
            return BadRequest(new { message = "المنطقة الزمنية غير صالحة" });

        // hex ของสีแบรนด์ (ไม่ใช้ regex กับ input ไม่ไว้ใจ — ใช้ pattern คงที่)
        foreach (var c in new[] { NullIfWhitespace(dto.PrimaryColor), NullIfWhitespace(dto.AccentColor) })
        {
            // Values are trimmed first: " #1a2B3c " passes, while "#FFF" and "1A2B3C" fail.
            if (c is not null && !Regex.IsMatch(c, "^#[0-9a-fA-F]{6}$"))
                return BadRequest(new { message = "اختر لونًا صالحًا بصيغة #RRGGBB" });
        }

        // โลโก้: ต้องเป็น URL ปลอดภัย — กันช่อง XSS/สคริปต์ (ยอมรับ HTTPS หรือ path สัมพัทธ์ภายใน)
        var logo = NullIfWhitespace(dto.LogoUrl);
        if (logo is not null &&
            !(logo.StartsWith("/", StringComparison.Ordinal) && !logo.StartsWith("//", StringComparison.Ordinal) && !logo.Contains('\\')) &&
            !(Uri.TryCreate(logo, UriKind.Absolute, out var logoUri) && logoUri.Scheme == Uri.UriSchemeHttps))
            return BadRequest(new { message = "رابط الشعار يجب أن يكون HTTPS أو مسارًا داخل النظام" });

        var gymId = GymId;
        // Through await using, the transaction is rolled back if anything below throws before
        // CommitAsync, including the audit call.
        await using var transaction = await Db.Database.BeginTransactionAsync();

        // UPDATE-or-INSERT แบบ atomic — กันสร้างแถวซ้ำเมื่อ
        // หลาย device บันทึกพร้อมกัน (จับคุมด้วย advisory lock ต่อยิมก่อน SELECT)
        await Db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"settings:" + gymId}))");

        // Runs after the lock, so a concurrent Upsert for the same gym waits, then finds the row
        // inserted here instead of adding a second.
        var s = await Db.TenantSettings.FirstOrDefaultAsync(x => x.GymId == gymId && !x.IsDeleted);
        // Snapshot taken before the fields are overwritten; it is null on first insert.
        var before = s is null ? null : new { s.NameOverride, s.Timezone, s.PhoneNumber };

        if (s is null)
        {
            s = new TenantSettings { GymId = gymId };
            Db.TenantSettings.Add(s);
        }

        // Every field but Timezone is replaced outright, so leaving one out of the request clears
        // it.
        s.LogoUrl = NullIfWhitespace(dto.LogoUrl);
        s.PrimaryColor = NullIfWhitespace(dto.PrimaryColor);
        s.AccentColor = NullIfWhitespace(dto.AccentColor);
        s.NameOverride = NullIfWhitespace(dto.NameOverride);
        s.AddressLine = NullIfWhitespace(dto.AddressLine);
        s.PhoneNumber = NullIfWhitespace(dto.PhoneNumber);
        s.WhatsApp = NullIfWhitespace(dto.WhatsApp);
        s.OpenHours = NullIfWhitespace(dto.OpenHours);
        // Timezone is kept when the property is absent, but cleared when sent blank, since
        // timezone is then null.
        if (dto.Timezone is not null) s.Timezone = timezone;
        s.UpdatedAt = DateTime.UtcNow;

        await Db.SaveChangesAsync();
        await _audit.Log("settings.update", "settings", s.Id, before,
            new { s.NameOverride, s.Timezone, s.PhoneNumber }, gymId);
        await transaction.CommitAsync();
        // Returns the tracked entity itself rather than the shaped object Get returns.
        return Ok(s);
    }

    /// <summary>
    /// null, "" and "  " give null; " +66 " gives "+66".
    /// </summary>
    internal static string? NullIfWhitespace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// Model validation enforces these lengths before Upsert runs; the colour limit of 7 fits
/// "#RRGGBB".
/// </summary>
public record TenantSettingsDto(
    [MaxLength(2048)] string? LogoUrl,
    [MaxLength(7)] string? PrimaryColor,
    [MaxLength(7)] string? AccentColor,
    [MaxLength(200)] string? NameOverride,
    [MaxLength(500)] string? AddressLine,
    [MaxLength(32)] string? PhoneNumber,
    [MaxLength(32)] string? WhatsApp,
    [MaxLength(500)] string? OpenHours,
    [MaxLength(100)] string? Timezone);
