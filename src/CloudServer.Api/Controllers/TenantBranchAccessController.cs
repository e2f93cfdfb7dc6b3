/*
 * Exposes a gym's branch access rules over HTTP: listing the branches a caller may see, reading a
 * member's memberships with their granted branches, replacing a membership's access policy, and
 * recording a cross-branch check-in. The two writing actions run inside a database transaction and
 * take the same two per-gym PostgreSQL advisory locks in the same order, so policy changes and
 * check-ins for one gym run one at a time. The policy change uses the membership's AccessVersion
 * as an optimistic check, and the check-in uses the client's RequestId to make repeated calls
 * idempotent.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

[ApiController, Route("cloud-api/tenant/branch-access"), Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer"), TenantScope("gym_owner")]
public sealed class TenantBranchAccessController(CloudDb db, IAuditService audit) : TenantBaseController(db)
{
    private readonly IAuditService auditService = audit;
    [HttpGet("branches")]
    public async Task<IActionResult> Branches() => Ok(await Db.GymBranches.AsNoTracking().Where(b => b.GymId == GymId && !b.IsDeleted && (User.IsInRole("SuperAdmin") || User.IsInRole("GymOwner") || Db.OperatorBranch == null || b.Id == Db.OperatorBranch)).OrderBy(b => b.Name).Select(b => new { b.Id, b.Name, b.IsActive }).ToListAsync());
    [HttpGet("members/{member:guid}")]
    public async Task<IActionResult> Memberships(Guid member)
    {
        var belongs = await Db.TenantMembers.AnyAsync(m => m.Id == member && m.GymId == GymId && !m.IsDeleted);
        if(!belongs)return NotFound();
        // Only the 20 memberships with the latest end dates are returned, and the grant lookup
        // below covers just those.
        var rows = await Db.TenantMemberships.AsNoTracking().Where(m => m.GymId == GymId && m.MemberId == member && !m.IsDeleted).OrderByDescending(m => m.EndDate).Take(20).ToListAsync();
        var ids = rows.Select(m=>m.Id);
        var grants = await Db.TenantMembershipAccessBranches.Where(g => g.GymId == GymId && ids.Contains(g.MembershipId)).ToListAsync();
        // In Home mode there are no grant rows, so branchIds comes out empty.
        return Ok(rows.Select(m=>new {id=m.Id,m.Status,startDate=m.StartDate,endDate=m.EndDate,mode=m.AccessMode,homeBranchId=m.AccessHomeBranchId,accessVersion=m.AccessVersion,branchIds=grants.Where(g=>g.MembershipId==m.Id).Select(g=>g.BranchId)}));
    }
    [HttpPut("memberships/{id:guid}"), Authorize(Roles = "SuperAdmin,GymOwner")]
    public async Task<IActionResult> Policy(Guid id, BranchAccessDto dto)
    {
        // Rejects any duplicate ids, more than 50 ids, Selected mode with no branches, and Home
        // mode with any branches. For example, Selected with [a, a] fails because the distinct
        // count is 1 against a count of 2.
        if(dto.Mode is not("Home" or "Selected") || dto.BranchIds.Count>50 || dto.BranchIds.Distinct().Count()!=dto.BranchIds.Count || dto.Mode=="Selected" && dto.BranchIds.Count==0 || dto.Mode=="Home" && dto.BranchIds.Count!=0) return BadRequest();
        await using var tx = await Db.Database.BeginTransactionAsync();
        // pg_advisory_xact_lock holds until the transaction ends. Its key folds the GymId's 16
        // bytes into one 64-bit value by XOR-ing the two halves.
        var key=GymId.ToByteArray(); await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})",BitConverter.ToInt64(key,0)^BitConverter.ToInt64(key,8));
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({$"branches:{GymId}"}))");
        var item = await Db.TenantMemberships.SingleOrDefaultAsync(m => m.GymId == GymId && m.Id == id && !m.IsDeleted);
        if(item is null)return NotFound();
        // The client must send the version it last read. If it sent 3 and the row still holds 3,
        // the save stores 4 and returns 4.
        if(item.AccessVersion!=dto.Version)return Conflict(new {message="تغيرت صلاحية الاشتراك؛ حدّث الملف"});
        // Each selected id must match an active, non-deleted branch of this gym. Ids are already
        // known to be distinct, so the count can equal BranchIds.Count only if all of them pass.
        if(dto.Mode=="Selected" && await Db.GymBranches.CountAsync(b=>b.GymId==GymId&&dto.BranchIds.Contains(b.Id)&&b.IsActive&&!b.IsDeleted)!=dto.BranchIds.Count) return BadRequest(new{message="اختر فروعًا نشطة تابعة للصالة"});
        if(dto.Mode=="Home" && item.AccessHomeBranchId is null) return Conflict(new{message="هذا الاشتراك قديم ودون فرع أصلي؛ اختر فروعًا محددة"});
        // ExecuteDeleteAsync runs at once inside the transaction, outside the change tracker. The
        // new rows added next are written by the SaveChangesAsync below.
        await Db.TenantMembershipAccessBranches.Where(g=>g.MembershipId==id&&g.GymId==GymId).ExecuteDeleteAsync();
        if(dto.Mode=="Selected") Db.TenantMembershipAccessBranches.AddRange(dto.BranchIds.Select(b=>new TenantMembershipAccessBranch{GymId=GymId,MembershipId=id,BranchId=b}));
        item.AccessMode=dto.Mode; item.AccessVersion++; item.UpdatedAt=DateTime.UtcNow; await Db.SaveChangesAsync();
        await auditService.Log("membership.access-branches","membership",id,null,new{item.AccessMode,dto.BranchIds,item.AccessVersion},GymId);
        await tx.CommitAsync();
        return Ok(new { version = item.AccessVersion });
    }
    [HttpPost("check-in"), Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception")]
    public async Task<IActionResult> CheckIn(BranchCheckInDto dto)
    {
        // The operator's own branch wins over the branch in the request. If neither is set, the
        // request is rejected.
        var branch=Db.OperatorBranch ?? dto.BranchId; if(!branch.HasValue||branch==Guid.Empty) return BadRequest(new{message="حدد فرع العمل"});
        if(Db.OperatorBranch.HasValue && dto.BranchId.HasValue && dto.BranchId.Value!=Db.OperatorBranch.Value) return Forbid();
        var now=DateTime.UtcNow; await using var tx=await Db.Database.BeginTransactionAsync();
        var key=GymId.ToByteArray(); await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})",BitConverter.ToInt64(key,0)^BitConverter.ToInt64(key,8));
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({$"branches:{GymId}"}))");
        // Query filters are bypassed here, so the gym and deletion conditions are applied
        // explicitly.
        var member=await Db.TenantMembers.IgnoreQueryFilters().AsNoTracking().SingleOrDefaultAsync(m=>m.Id==dto.MemberId&&m.GymId==GymId&&!m.IsDeleted); if(member is null)return NotFound();
        var rows=await Db.TenantMemberships.IgnoreQueryFilters().AsNoTracking().Where(m=>m.GymId==GymId&&m.MemberId==member.Id&&!m.IsDeleted).ToListAsync();
        var allowed=await TenantBranchAccessService.AllowedMemberships(Db,GymId,branch.Value,rows);
        // Among memberships allowed at this branch, picks the active one whose dates cover now,
        // preferring the latest end date.
        var membership=rows.Where(m=>allowed.Contains(m.Id)&&m.Status=="Active"&&m.StartDate<=now&&m.EndDate>=now).OrderByDescending(m=>m.EndDate).FirstOrDefault();
        var ok=member.Status=="Active"&&membership!=null&&await TenantBranchAccessService.Licensed(Db,GymId,now);
        if(!ok)return Conflict(new{message="الدخول غير مسموح في هذا الفرع؛ راجع حالة العضو وصلاحية الاشتراك والفروع والترخيص",allow=false});
        if(dto.RequestId==Guid.Empty)return BadRequest();
        var existing=await Db.TenantAttendanceLogs.IgnoreQueryFilters().SingleOrDefaultAsync(a=>a.Id==dto.RequestId);
        // RequestId becomes the attendance log's Id. A repeat with the same gym, member and branch
        // returns the first visit marked as a duplicate; any other reuse of that id is a conflict.
        if(existing!=null) return existing.GymId==GymId&&existing.MemberId==member.Id&&existing.VisitBranchId==branch?Ok(new{existing.Id,memberName=member.FullName,allow=true,duplicate=true}):Conflict();
        var visit=new TenantAttendanceLog{Id=dto.RequestId,GymId=GymId,MemberId=member.Id,VisitBranchId=branch,Source="manual",Notes="استقبال: دخول بين الفروع",CheckedInAt=now};
        Db.TenantAttendanceLogs.Add(visit);await Db.SaveChangesAsync();
        await auditService.Log("attendance.cross-branch","attendance",visit.Id,null,new{visit.MemberId,visit.VisitBranchId},GymId);
        await tx.CommitAsync();
        return Ok(new{visit.Id,memberName=member.FullName,allow=true,duplicate=false});
    }
}
