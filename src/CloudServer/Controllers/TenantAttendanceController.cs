using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CloudServer.Data;
using CloudServer.Models.Entities;
using CloudServer.Filters;
using CloudServer.Services;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers
{
    [ApiController]
    [Route("cloud-api/tenant/attendance")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception,Accountant,Viewer")]
    [TenantScope("gym_owner")]
    [SwaggerGroup("tenant")]
    public class TenantAttendanceController : TenantBaseController
    {
        public TenantAttendanceController(CloudDb db) : base(db) { }

        // Attendance timestamps are grouped into local days, so the gym's time zone
        // decides which day a visit falls on.
        /// <summary>Gym's own zone from TenantSettings; UTC fallback when the id is
        /// missing or invalid.</summary>
        private async Task<TimeZoneInfo> GetGymTimeZoneAsync(Guid gymId)
        {
            var tzId = await Db.TenantSettings
                .Where(s => s.GymId == gymId && !s.IsDeleted)
                .Select(s => s.Timezone)
                .FirstOrDefaultAsync();
            if (!string.IsNullOrWhiteSpace(tzId))
                try { return TimeZoneInfo.FindSystemTimeZoneById(tzId); }
                catch (TimeZoneNotFoundException) { }
                catch (InvalidTimeZoneException) { }
            return TimeZoneInfo.Utc;
        }

        /// <summary>
        /// Kind is set to Unspecified so the date is read as wall-clock time in tz. A Utc or Local
        /// kind that doesn't match tz makes ConvertTimeToUtc throw. For example, a day in a UTC+3
        /// zone starts at 21:00 UTC on the previous day.
        /// </summary>
        private static DateTime LocalDayStartUtc(DateTime callerDate, TimeZoneInfo tz)
            => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(callerDate.Date, DateTimeKind.Unspecified), tz);

        /// <summary>
        /// Exclusive end: the UTC instant of the next local midnight, used with "&lt;" so the last
        /// day stays whole.
        /// </summary>
        private static DateTime LocalDayEndUtc(DateTime callerDate, TimeZoneInfo tz)
            => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(callerDate.Date.AddDays(1), DateTimeKind.Unspecified), tz);

        [HttpGet]
        public async Task<IActionResult> List(
            [FromQuery] Guid? memberId,
            [FromQuery] DateTime? from,
            [FromQuery] DateTime? to,
            [FromQuery] int take = 100,
            [FromQuery] int skip = 0)
        {
            var gymId = GymId;
            var tz = await GetGymTimeZoneAsync(gymId);
            var q = Db.TenantAttendanceLogs
                .Where(a => a.GymId == gymId && !a.IsDeleted);
            if (memberId.HasValue)
                q = q.Where(a => a.MemberId == memberId.Value);
            // Caller dates are LOCAL calendar days in the gym's zone: inclusive
            // local-day window, converted to UTC instants for the UTC-stored
            // CheckedInAt.
            if (from.HasValue) { var fromUtc = LocalDayStartUtc(from.Value, tz); q = q.Where(a => a.CheckedInAt >= fromUtc); }
            if (to.HasValue) { var toUtc = LocalDayEndUtc(to.Value, tz); q = q.Where(a => a.CheckedInAt < toUtc); }
            // Counted on the filtered query before paging, so total is the full match count, not
            // the page size.
            var total = await q.CountAsync();
            // Id breaks ties between equal timestamps, keeping the order stable so pages neither
            // repeat nor drop rows.
            var rows = await q
                .OrderByDescending(a => a.CheckedInAt).ThenByDescending(a => a.Id)
                .Skip(Math.Max(0, skip))
                .Take(Math.Clamp(take, 1, 200))
                .ToListAsync();
            // Resolve names for the page in one query; the gym and non-deleted
            // predicates are explicit because query filters are ignored.
            var memberIds = rows.Select(a => a.MemberId).Distinct().ToList();
            var memberMap = await Db.TenantMembers.IgnoreQueryFilters()
                .Where(m => m.GymId == gymId && memberIds.Contains(m.Id) && !m.IsDeleted)
                .Select(m => new { m.Id, m.FullName })
                .ToListAsync();
            // Members that are deleted or missing have no entry, so their MemberName comes back
            // null.
            var names = memberMap.ToDictionary(m => m.Id, m => m.FullName);
            var items = rows.Select(a => new
            {
                a.Id, a.GymId, a.MemberId, MemberName = names.GetValueOrDefault(a.MemberId),
                a.CheckedInAt, a.Source, a.VisitBranchId, a.Notes, a.CreatedAt
            });
            return Ok(new { total, items });
        }

        [HttpGet("daily-summary")]
        public async Task<IActionResult> DailySummary(
            [FromQuery] DateTime? from,
            [FromQuery] DateTime? to)
        {
            var gymId = GymId;
            var tz = await GetGymTimeZoneAsync(gymId);
            // Caller dates are LOCAL calendar days: day buckets group by the
            // gym zone's local date, with the window in matching local days.
            DateTime start = from.HasValue
                ? LocalDayStartUtc(from.Value, tz)
                : LocalDayStartUtc(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Date.AddDays(-30), tz);
            // With no bounds, the window is today plus the 30 local days before it, so at most 31
            // buckets.
            DateTime end = to.HasValue
                ? LocalDayEndUtc(to.Value, tz)
                : LocalDayEndUtc(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Date, tz);

            var rows = await Db.TenantAttendanceLogs
                .Where(a => a.GymId == gymId && !a.IsDeleted &&
                            a.CheckedInAt >= start && a.CheckedInAt < end)
                .ToListAsync();

            // Grouping happens in memory in the gym's zone. Days without visits are absent rather
            // than reported as zero.
            var days = rows
                .GroupBy(a => TimeZoneInfo.ConvertTimeFromUtc(a.CheckedInAt, tz).Date)
                .Select(g => new { date = g.Key, count = g.Count() })
                .OrderBy(x => x.date)
                .ToList();

            return Ok(days);
        }

        [HttpPost]
        [Authorize(Roles = "SuperAdmin,GymOwner,Reception,BranchManager")]
        public async Task<IActionResult> CheckIn([FromBody] CheckInDto dto)
        {
            // Gate/biometric rows are imported by the sync path; this endpoint only
            // records manual attendance.
            if (dto.Source != null && dto.Source != "manual")
                return BadRequest(new { message = "سجل البوابة يستورد من cAccess؛ هذا الإجراء للحضور اليدوي فقط" });
            var gymId = GymId;

            // Transaction + gym-wide advisory lock: the member/membership checks and
            // the log insert run serialized per gym; pg_advisory_xact_lock releases
            // on commit or rollback.
            await using var tx = await Db.Database.BeginTransactionAsync();
            // Folds the gym's 16-byte id into the 64-bit lock key by XOR-ing its two halves. Two
            // gyms whose halves fold to the same value share one lock and only wait on each other.
            var lockKey = BitConverter.ToInt64(gymId.ToByteArray(), 0)
                        ^ BitConverter.ToInt64(gymId.ToByteArray(), 8);
            await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", lockKey);
            // A client-supplied request id IS the dedupe key: a retried POST
            // returns the original row instead of logging twice.
            if (dto.RequestId.HasValue)
            {
                if (dto.RequestId.Value == Guid.Empty)
                    return BadRequest(new { message = "معرّف العملية غير صالح" });
                var original = await Db.TenantAttendanceLogs.SingleOrDefaultAsync(a => a.Id == dto.RequestId.Value);
                if (original != null)
                    // Replay must carry equivalent meaning, not just the same
                    // key: an id reused for a different member/time/notes/source
                    // must not silently return someone else's row.
                    return !(original.GymId == gymId && !original.IsDeleted
                        && original.MemberId == dto.MemberId
                        && original.Notes == dto.Notes
                        && original.Source == (dto.Source ?? "manual")
                        && (dto.CheckedInAt == null || original.CheckedInAt == dto.CheckedInAt.Value.ToUniversalTime()))
                        ? Conflict(new { message = "معرّف العملية مستخدم لطلب مختلف" })
                        : Ok(original);
            }
            // The member must be active in this gym.
            var memberExists = await Db.TenantMembers.AnyAsync(m =>
                m.Id == dto.MemberId && m.GymId == gymId && !m.IsDeleted && m.Status == nameof(MemberStatus.Active));
            if (!memberExists)
                return BadRequest(new { message = "العضو غير موجود" });
            // One instant for both membership checks, so they judge validity at the same moment.
            var now = DateTime.UtcNow;
            var validMembership = await Db.TenantMemberships.AnyAsync(m =>
                m.MemberId == dto.MemberId && m.GymId == gymId && !m.IsDeleted && m.Status == nameof(MemberStatus.Active) &&
                m.StartDate <= now && m.EndDate >= now);
            if (!validMembership)
                return StatusCode(403, new { message = "لا يمكن تسجيل الحضور: لا توجد عضوية نشطة وصالحة لهذا العضو" });
            // The visit branch is the operator's branch, else the member's own branch;
            // when known, today's memberships must allow entry to it.
            var operatorBranch = Db.OperatorBranch ?? await Db.TenantMembers
                .Where(m => m.Id == dto.MemberId && m.GymId == gymId)
                .Select(m => m.BranchId)
                .SingleAsync();
            // With no operator branch and no member branch, the branch rule is skipped and the log
            // is stored with a null VisitBranchId.
            if (operatorBranch.HasValue)
            {
                // Same predicate as the validity check above, loaded so the branch service can
                // filter the list.
                var todays = await Db.TenantMemberships.AsNoTracking().Where(m => m.GymId == gymId && m.MemberId == dto.MemberId && !m.IsDeleted && m.Status == nameof(MemberStatus.Active) && m.StartDate <= now && m.EndDate >= now).ToListAsync();
                var allowed = await TenantBranchAccessService.AllowedMemberships(Db, gymId, operatorBranch.Value, todays);
                if (allowed.Count == 0)
                    return StatusCode(403, new { message = "الاشتراك لا يسمح بالدخول إلى فرع العمل" });
            }

            var log = new TenantAttendanceLog
            {
                // The client request id (validated above) IS the row id; the
                // PK unique constraint then backstops concurrent dedupe.
                Id = dto.RequestId ?? Guid.NewGuid(),
                GymId = gymId,
                MemberId = dto.MemberId,
                VisitBranchId = operatorBranch,
                CheckedInAt = dto.CheckedInAt?.ToUniversalTime() ?? DateTime.UtcNow,
                Source = dto.Source ?? "manual",
                Notes = dto.Notes
            };

            // The insert runs before the commit, inside the lock. Any early return disposes tx
            // uncommitted, rolls back and releases the advisory lock.
            Db.TenantAttendanceLogs.Add(log);
            await Db.SaveChangesAsync();
            await tx.CommitAsync();
            return Ok(log);
        }

        [HttpDelete("{id:guid}")]
        [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
        public async Task<IActionResult> Delete(Guid id)
        {
            // Explicit tenant scoping: a foreign gym's log with the same id
            // must 404 instead of being deleted.
            var log = await Db.TenantAttendanceLogs
                .FirstOrDefaultAsync(a => a.Id == id && a.GymId == GymId && !a.IsDeleted);
            if (log == null)
                return NotFound();

            // Soft delete: List and DailySummary filter on IsDeleted, so the row drops out of
            // both.
            log.IsDeleted = true;
            log.DeletedAt = DateTime.UtcNow;
            await Db.SaveChangesAsync();

            return NoContent();
        }
    }
}
