/*
 * Creates a gym trainer when id is null, or updates one, inside a single database transaction. A
 * trainer cannot be deactivated while it still has scheduled sessions or future class sessions.
 * Any linked account must be an active user of the same gym with the Trainer role and must not be
 * linked to another trainer.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

public partial class TenantTrainingController : TenantBaseController
{
    [NonAction]
    public async Task<IActionResult> SaveTrainer(Guid? id, TrainingTrainerDto d)
    {
        if (string.IsNullOrWhiteSpace(d.FullName)) return BadRequest(new { error = "اسم المدرب مطلوب" });
        await using var tx = await Db.Database.BeginTransactionAsync();
        await Lock();
        // An id that matches no trainer returns NotFound before any checks run.
        var t = id.HasValue ? await Trainers.SingleOrDefaultAsync(x => x.Id == id.Value) : new TenantTrainer { GymId = GymId };
        if (t is null) return NotFound();
        if (!d.IsActive && (await Sessions.AnyAsync(s => s.TrainerId == t.Id && s.Status == "Scheduled")
            || await Db.TenantClassSessions.IgnoreQueryFilters().AnyAsync(s => s.GymId == GymId && s.TrainerId == t.Id && !s.IsDeleted && !s.IsCancelled && s.StartsAt > DateTime.UtcNow)))
            return Conflict(new { error = "ألغِ الجلسات المحجوزة قبل إيقاف المدرب" });
        if (d.UserId.HasValue)
        {
            var user = await Db.Users.AnyAsync(u => u.Id == d.UserId && u.GymId == GymId && u.IsActive && Db.UserRoles.Any(r => r.UserId == u.Id && Db.Roles.Any(ro => ro.Id == r.RoleId && ro.Name == "Trainer")));
            if (!user) return BadRequest(new { error = "اختر حساب موظف نشط بدور مدرب تابع للصالة" });
            // Excluding t.Id lets an update keep its own existing link.
            if (await Db.TenantTrainers.AnyAsync(other => other.UserId == d.UserId && other.Id != t.Id)) return Conflict(new { error = "حساب الموظف مرتبط بمدرب آخر" });
        }
        t.UserId = d.UserId; t.FullName = d.FullName.Trim(); t.Phone = d.Phone; t.Specialty = d.Specialty; t.Notes = d.Notes; t.IsActive = d.IsActive;
        if (!id.HasValue) Db.TenantTrainers.Add(t); else t.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        // Audit logging happens before CommitAsync, so an exception here leaves the transaction
        // uncommitted and it is rolled back on dispose.
        await audit.Log(id.HasValue ? "trainer.update" : "trainer.create", "trainer", t.Id, null, new { t.FullName, t.IsActive, t.UserId }, GymId, null);
        await tx.CommitAsync();
        return Ok(t);
    }
}
