/*
 * Serves tenant-scoped CRUD for member workout programs, whose training days are stored as a JSON
 * string on each entity. Every read and most writes go through the Programs query, which keeps
 * rows from the current gym, drops soft-deleted ones and restricts trainer-only users to programs
 * assigned to their own active trainer record. Each write validates the body first, then opens a
 * transaction, takes a per-gym Postgres advisory lock, checks the client's version, applies
 * changes, writes an audit entry and commits. Responses are built by View, which resolves member
 * and trainer names from preloaded dictionaries or with one query per name.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.DTOs;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;

namespace CloudServer.Controllers;

[ApiController, Route("cloud-api/tenant/workout-programs"), Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer,Trainer"), TenantScope("gym_owner"), SwaggerGroup("tenant")]
public class TenantWorkoutProgramsController : TenantBaseController
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IAuditService audit;
    private const string Editors = "SuperAdmin,GymOwner,BranchManager,Reception";
    public TenantWorkoutProgramsController(CloudDb db, IAuditService audit) : base(db) { this.audit = audit; }
    /// <summary>
    /// True only for a Trainer who lacks GymOwner, SuperAdmin and BranchManager. A Trainer who also
    /// holds Reception or Accountant still counts as trainer-only.
    /// </summary>
    private bool TrainerOnly => User.IsInRole("Trainer") && !User.IsInRole("GymOwner") && !User.IsInRole("SuperAdmin") && !User.IsInRole("BranchManager");
    /// <summary>
    /// Reads the NameIdentifier claim, falling back to "sub". If neither parses as a Guid, this is
    /// Guid.Empty, and the trainer filter compares against that value.
    /// </summary>
    private Guid UserId => Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub"), out var id) ? id : Guid.Empty;
    /// <summary>
    /// Rebuilt on each access. For trainer-only users, a program is visible only if its TrainerId
    /// matches an active, non-deleted trainer in this gym linked to the caller's UserId. Programs
    /// with no trainer are hidden from them.
    /// </summary>
    private IQueryable<TenantWorkoutProgram> Programs =>
        Db.TenantWorkoutPrograms.Where(p => p.GymId == GymId && !p.IsDeleted && (!TrainerOnly || Db.TenantTrainers.Any(t => t.Id == p.TrainerId && t.GymId == GymId && !t.IsDeleted && t.IsActive && t.UserId == UserId)));
    private Task LockGym()
    {
        // Folds the 16-byte gym id into one 64-bit lock key by XOR-ing its two 8-byte halves. Two
        // gyms can share a key and then serialize each other's writes.
        var bytes = GymId.ToByteArray();
        // A transaction-level lock is held until commit or rollback, so it must run after
        // BeginTransactionAsync or it is released as soon as the statement ends.
        return Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", BitConverter.ToInt64(bytes, 0) ^ BitConverter.ToInt64(bytes, 8));
    }
    /// <summary>
    /// When the dictionaries are passed, a missing id yields a null name without a query. Without
    /// them, each name costs a database round trip. The member lookup does not exclude deleted
    /// members.
    /// </summary>
    private async Task<object> View(TenantWorkoutProgram p, Dictionary<Guid, string>? memberNames = null, Dictionary<Guid, string>? trainerNames = null) =>
        new { p.Id, p.MemberId, p.TrainerId, p.Name, p.Goal, p.Level, p.DurationWeeks, p.IsActive, p.Version, p.Notes, p.CreatedAt, p.UpdatedAt,
            memberName = memberNames != null ? memberNames.GetValueOrDefault(p.MemberId) : await Db.TenantMembers.Where(m => m.GymId == GymId && m.Id == p.MemberId).Select(m => m.FullName).FirstOrDefaultAsync(),
            trainerName = p.TrainerId == null ? null : (trainerNames != null ? trainerNames.GetValueOrDefault(p.TrainerId.Value) : await Db.TenantTrainers.Where(t => t.GymId == GymId && t.Id == p.TrainerId).Select(t => t.FullName).FirstOrDefaultAsync()),
            days = JsonSerializer.Deserialize<List<WorkoutDayDto>>(p.DaysJson, JsonOptions)! };
    [HttpGet] public async Task<IActionResult> List(Guid? memberId, string? search, bool? active, int take = 20, int skip = 0)
    {
        var q = Programs.AsNoTracking(); if (memberId.HasValue) q = q.Where(p => p.MemberId == memberId); if (active != null) q = q.Where(p => p.IsActive == active); if (!string.IsNullOrWhiteSpace(search)) q = q.Where(p => p.Name.Contains(search));
        // The total is counted before paging. Take is clamped to 1..100 (500 becomes 100, 0
        // becomes 1), and a negative skip becomes 0.
        var total = await q.CountAsync(); var rows = await q.OrderByDescending(p => p.CreatedAt).Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 100)).ToListAsync();
        var memberIds = rows.Select(p => p.MemberId).Distinct().ToArray();
        var trainerIds = rows.Where(p => p.TrainerId != null).Select(p => p.TrainerId!.Value).Distinct().ToArray();
        // Loads names for the whole page in one query per table, so View makes no per-row lookups.
        var memberNames = await Db.TenantMembers.Where(m => m.GymId == GymId && memberIds.Contains(m.Id)).ToDictionaryAsync(m => m.Id, m => m.FullName);
        var trainerNames = await Db.TenantTrainers.Where(t => t.GymId == GymId && trainerIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, t => t.FullName);
        var items = new List<object>(); foreach (var r in rows) items.Add(await View(r, memberNames, trainerNames)); return Ok(new { total, items });
    }
    /// <summary>
    /// Calls View without dictionaries, so up to two extra name queries run.
    /// </summary>
    [HttpGet("{id:guid}")] public async Task<IActionResult> Get(Guid id) { var p = await Programs.AsNoTracking().SingleOrDefaultAsync(p => p.Id == id); return p == null ? NotFound() : Ok(await View(p)); }
    /// <summary>
    /// Checks only the body, without touching the database, and returns the first error message or
    /// null.
    /// </summary>
    private static string? Validate(WorkoutProgramDto d)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) return "اسم البرنامج مطلوب";
        if (!new[] { "GeneralFitness", "MuscleGain", "WeightLoss", "Endurance", "Flexibility", "Strength" }.Contains(d.Goal)) return "هدف البرنامج غير صالح";
        if (!new[] { "Beginner", "Intermediate", "Advanced" }.Contains(d.Level)) return "مستوى البرنامج غير صالح";
        // Rejects null days, a day without a name, null exercise lists, and exercises missing a
        // name or reps.
        if (d.Days.Any(day => day == null || string.IsNullOrWhiteSpace(day.Name) || day.Exercises == null || day.Exercises.Any(ex => ex == null || string.IsNullOrWhiteSpace(ex.Name) || string.IsNullOrWhiteSpace(ex.Reps)))) return "أدخل أسماء الأيام والتمارين والتكرارات";
        // Day numbers 1, 2, 2 give 2 distinct values against 3 days, so the request is rejected.
        if (d.Days.Select(day => day.DayNumber).Distinct().Count() != d.Days.Count) return "لا يمكن تكرار رقم يوم التدريب";
        return null;
    }
    private async Task<string?> ValidateReferences(WorkoutProgramDto d)
    {
        // The member must be non-deleted, in this gym and have Status "Active".
        if (!await Db.TenantMembers.AnyAsync(m => m.GymId == GymId && m.Id == d.MemberId && !m.IsDeleted && m.Status == "Active")) return "العضو غير نشط أو غير تابع للصالة";
        if (d.TrainerId != null && !await Db.TenantTrainers.AnyAsync(t => t.GymId == GymId && t.Id == d.TrainerId && !t.IsDeleted && t.IsActive)) return "المدرب غير نشط أو غير تابع للصالة";
        return null;
    }
    /// <summary>
    /// Copies editable fields only. MemberId, IsActive and Version are left alone. Days are sorted
    /// by DayNumber before serialization, and blank notes are stored as null.
    /// </summary>
    private static void Apply(TenantWorkoutProgram p, WorkoutProgramDto d) { p.TrainerId = d.TrainerId; p.Name = d.Name.Trim(); p.Goal = d.Goal; p.Level = d.Level; p.DurationWeeks = d.DurationWeeks; p.Notes = string.IsNullOrWhiteSpace(d.Notes) ? null : d.Notes.Trim(); p.DaysJson = JsonSerializer.Serialize(d.Days.OrderBy(day => day.DayNumber), JsonOptions); }
    [HttpPost, Authorize(Roles = Editors)] public async Task<IActionResult> Create(WorkoutProgramDto d)
    {
        // Body checks run before the transaction, so invalid requests never take the gym lock.
        var e = Validate(d); if (e != null) return BadRequest(new { message = e }); if (string.IsNullOrWhiteSpace(d.IdempotencyKey)) return BadRequest(new { message = "مفتاح العملية مطلوب" });
        await using var tx = await Db.Database.BeginTransactionAsync(); await LockGym();
        // Looks up the key on the unfiltered table while holding the lock, so concurrent retries
        // cannot both insert. A repeat returns the existing program, or 409 if it was deleted.
        var old = await Db.TenantWorkoutPrograms.SingleOrDefaultAsync(p => p.GymId == GymId && p.IdempotencyKey == d.IdempotencyKey); if (old != null) return old.IsDeleted ? Conflict(new { message = "العملية السابقة محذوفة؛ ابدأ عملية جديدة" }) : Ok(await View(old));
        if (await ValidateReferences(d) is { } refError) return BadRequest(new { message = refError });
        var p = new TenantWorkoutProgram { GymId = GymId, MemberId = d.MemberId, IdempotencyKey = d.IdempotencyKey }; Apply(p, d); Db.TenantWorkoutPrograms.Add(p); await Db.SaveChangesAsync(); await audit.Log("workout.create", "workout-program", p.Id, null, new { p.MemberId, p.Name }, GymId); await tx.CommitAsync(); return Ok(await View(p));
    }
    [HttpPut("{id:guid}"), Authorize(Roles = Editors)] public async Task<IActionResult> Update(Guid id, WorkoutProgramDto d)
    {
        var e = Validate(d); if (e != null) return BadRequest(new { message = e });
        // The version must match the stored one, or the request gets 409. The member cannot be
        // changed, though the trainer can.
        await using var tx = await Db.Database.BeginTransactionAsync(); await LockGym(); var p = await Programs.SingleOrDefaultAsync(p => p.Id == id); if (p == null) return NotFound(); if (d.Version != p.Version) return Conflict(new { message = "عُدّل البرنامج في جلسة أخرى؛ حدّث الصفحة قبل الحفظ" }); if (d.MemberId != p.MemberId) return BadRequest(new { message = "لا يمكن نقل برنامج محفوظ إلى عضو آخر" });
        if (await ValidateReferences(d) is { } refError) return BadRequest(new { message = refError });
        // Bumps the version by one, so a client that sent 3 must send 4 on its next write.
        Apply(p, d); p.Version++; p.UpdatedAt = DateTime.UtcNow; await Db.SaveChangesAsync(); await audit.Log("workout.update", "workout-program", p.Id, null, new { p.Name, p.Version }, GymId); await tx.CommitAsync(); return Ok(await View(p));
    }
    [HttpPost("{id:guid}/status"), Authorize(Roles = Editors)] public async Task<IActionResult> Status(Guid id, WorkoutStatusDto d)
    {
        await using var tx = await Db.Database.BeginTransactionAsync(); await LockGym(); var p = await Programs.SingleOrDefaultAsync(p => p.Id == id); if (p == null) return NotFound(); if (d.Version != p.Version) return Conflict(new { message = "عُدّل البرنامج؛ حدّث الصفحة قبل تغيير حالته" });
        if (d.IsActive && !await Db.TenantMembers.AnyAsync(m => m.GymId == GymId && m.Id == p.MemberId && !m.IsDeleted && m.Status == "Active")) return Conflict(new { message = "لا يمكن تفعيل برنامج لعضو غير نشط" });
        // Activating deactivates the member's other active programs and bumps their versions, so
        // stale clients get a conflict. Because this goes through Programs, a trainer-only caller
        // affects only programs they can see.
        if (d.IsActive) { var others = await Programs.Where(x => x.MemberId == p.MemberId && x.Id != p.Id && x.IsActive).ToListAsync(); foreach (var x in others) { x.IsActive = false; x.Version++; x.UpdatedAt = DateTime.UtcNow; } await Db.SaveChangesAsync(); }
        // Deactivation skips the active-member check.
        p.IsActive = d.IsActive; p.Version++; p.UpdatedAt = DateTime.UtcNow; await Db.SaveChangesAsync(); await audit.Log("workout.status", "workout-program", p.Id, null, new { p.IsActive, p.Version }, GymId); await tx.CommitAsync(); return Ok(await View(p));
    }
    /// <summary>
    /// The version comes from the query string. Under ApiController, the Range attribute turns
    /// values below 1 into an automatic 400.
    /// </summary>
    [HttpDelete("{id:guid}"), Authorize(Roles = Editors)] public async Task<IActionResult> Delete(Guid id, [FromQuery, Range(1, int.MaxValue)] int version)
    {
        await using var tx = await Db.Database.BeginTransactionAsync(); await LockGym(); var p = await Programs.SingleOrDefaultAsync(p => p.Id == id); if (p == null) return NotFound(); if (version != p.Version) return Conflict(new { message = "عُدّل البرنامج؛ حدّث الصفحة قبل الحذف" });
        // Soft delete that also deactivates the program and bumps its version. UpdatedAt is not
        // set.
        p.IsDeleted = true; p.DeletedAt = DateTime.UtcNow; p.IsActive = false; p.Version++; await Db.SaveChangesAsync(); await audit.Log("workout.delete", "workout-program", p.Id, null, null, GymId); await tx.CommitAsync(); return NoContent();
    }
}
