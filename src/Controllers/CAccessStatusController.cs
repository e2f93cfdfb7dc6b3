/*
 * Serves the tenant-facing cAccess integration endpoints: reading and saving a gym's primary site
 * binding, per-branch bindings, sync status, retry requests and a member listing with per-member
 * bridge state. Bindings are JSON rows in SystemSettings under a gym key or a branch key, and each
 * row's LastModifiedAt ticks act as the version token clients must echo back on save. Writes run
 * in a transaction holding two advisory locks, always taken in the same order. Runtime state comes
 * from registry.State per gym and branch; controllers only read snapshots or request retries.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using CloudServer.Controllers;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
namespace CloudServer.Integrations.CAccess {
 [ApiController, Route("cloud-api/tenant/caccess"), Authorize(Roles="SuperAdmin,GymOwner,BranchManager"), TenantScope("gym_owner"), SwaggerGroup("tenant")]
 public sealed class CAccessStatusController : TenantBaseController { CAccessTenantRegistry registry; CAccessCredentialProtector protector; IAuditService audit; public CAccessStatusController(CloudDb db,CAccessTenantRegistry registry,CAccessCredentialProtector protector,IAuditService audit):base(db){this.registry=registry;this.protector=protector;this.audit=audit;}
 /// <summary>
 /// Starts from the gym-level binding; when the operator is scoped to a branch that binding does
 /// not cover, it loads that branch's own binding instead, which may be null.
 /// </summary>
 async Task<CAccessSettings> CurrentSite(){var settings=await registry.Settings(Db,GymId);if(Db.OperatorBranch.HasValue&&settings?.BranchId!=Db.OperatorBranch)return await registry.Settings(Db,GymId,branch:Db.OperatorBranch.Value);return settings;}
 /// <summary>
 /// The version token is the ticks of the live row's LastModifiedAt, or "0" when no such row
 /// exists, so a never-saved key always reports "0".
 /// </summary>
 async Task<string> Version(string key)=>((await Db.SystemSettings.AsNoTracking().Where(s=>s.Key==key&&!s.IsDeleted).Select(s=>(DateTime?)s.LastModifiedAt).FirstOrDefaultAsync())?.Ticks.ToString())??"0";
 /// <summary>
 /// Reads only the gym-level binding, even for branch-scoped operators, and reports the token as a
 /// boolean so the stored secret never leaves the server.
 /// </summary>
 [HttpGet("configuration")]
 public async Task<IActionResult> Configuration(){var settings=await registry.Settings(Db,GymId);return Ok(new{configured=settings!=null,enabled=settings?.Enabled==true,baseUrl=settings?.BaseUrl??"",siteCode=settings?.SiteCode??"",version=await Version(CAccessTenantRegistry.Key(GymId)),branchId=settings?.BranchId,pollSeconds=settings?.PollSeconds??60,tokenConfigured=!string.IsNullOrEmpty(settings?.Token)});}
 /// <summary>
 /// Both Authorize attributes must pass, so only SuperAdmin reaches this action despite the wider
 /// class-level roles.
 /// </summary>
 [HttpPut("configuration")]
 [Authorize(Roles="SuperAdmin")]
 public async Task<IActionResult> Configure(CAccessConfigurationDto dto){
  if(!registry.AllowedUrl(dto.BaseUrl))return BadRequest(new{message="استخدم عنوان HTTPS معتمدًا لربط cAccess"});
  // Site code must be 1 to 64 letters, digits, underscores or hyphens; poll interval must be 30 to
  // 3600 seconds.
  if(string.IsNullOrWhiteSpace(dto.SiteCode)||dto.SiteCode.Length>64||!Regex.IsMatch(dto.SiteCode,"^[a-zA-Z0-9_-]+$")||dto.PollSeconds<30||dto.PollSeconds>3600||dto.Token?.Length>4096)return BadRequest(new{message="راجع رمز الموقع ومدة الفحص وبيانات الربط"});
  if(!await Db.Gyms.AnyAsync(g=>g.Id==GymId&&!g.IsDeleted))return NotFound();
  var tx=await Db.Database.BeginTransactionAsync();
  try{
   // The lock is held until the transaction ends, so concurrent saves for one gym run one at a
   // time and the version comparison below sees the latest committed row.
   await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"caccess-config:"+GymId}))");
   // A null version skips the optimistic check; any other value must match, so of two editors who
   // loaded the same version, the second gets a conflict.
   if(dto.Version!=null&&dto.Version!=await Version(CAccessTenantRegistry.Key(GymId)))return Conflict(new{message="تغير ربط الموقع؛ حدّث الصفحة قبل الحفظ"});
   // Taken after the config lock, in the same order as BranchConfigure, so the two actions
   // serialize against each other on branch bindings.
   await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:"+GymId}))");
   var current=await registry.Settings(Db,GymId);
   // Omitting BranchId keeps the branch the current binding already uses.
   var branch=dto.BranchId??current?.BranchId;
   if(branch.HasValue&&!await Db.GymBranches.AnyAsync(b=>b.Id==branch&&b.GymId==GymId&&b.IsActive&&!b.IsDeleted))return BadRequest(new{message="اختر فرعًا نشطًا لهذه الصالة"});
   // Rejects the branch when some other binding with a different site code already occupies it.
   if(branch.HasValue&&(await registry.Bindings(Db,GymId)).Any(b=>b.BranchId==branch&&b!=current&&b.SiteCode!=current?.SiteCode))return Conflict(new{message="الفرع له ربط مستقل مسجل بالفعل"});
   // A site code may be reused only by the binding being edited; any other binding holding it
   // causes a conflict.
   if((await registry.Bindings(Db,GymId)).Any(b=>(b.BranchId!=current?.BranchId||b.SiteCode!=current?.SiteCode)&&b.SiteCode==dto.SiteCode))return Conflict(new{message="رمز الموقع مستخدم لربط فرع آخر"});
   // A blank token keeps the current binding's token, so edits need not resend the secret; a
   // first-time save has nothing to fall back on.
   var token=string.IsNullOrWhiteSpace(dto.Token)?current?.Token:dto.Token.Trim();
   if(string.IsNullOrWhiteSpace(token))return BadRequest(new{message="رمز الربط مطلوب عند الإعداد لأول مرة"});
   var stored=new CAccessTenantConfiguration(dto.Enabled,dto.BaseUrl.TrimEnd('/'),dto.SiteCode,dto.PollSeconds,protector.Protect(token,GymId),branch);
   var key=CAccessTenantRegistry.Key(GymId);
   // The lookup ignores IsDeleted, so a soft-deleted row is revived rather than duplicated.
   var row=await Db.SystemSettings.SingleOrDefaultAsync(x=>x.Key==key);
   if(row==null)Db.SystemSettings.Add(row=new CloudSystemSetting{Key=key});
   // Updating LastModifiedAt changes the version token every client must present on its next save.
   row.Value=JsonSerializer.Serialize(stored);row.IsDeleted=false;row.LastModifiedAt=DateTime.UtcNow;
   await Db.SaveChangesAsync();
   // The audit entry carries only whether the token changed, never the token itself, and is
   // written before commit so it shares the transaction.
   await audit.Log("caccess.configure","gym",GymId,null,new{dto.Enabled,stored.BaseUrl,dto.SiteCode,dto.PollSeconds,tokenChanged=!string.IsNullOrWhiteSpace(dto.Token)},GymId);
   // Any early return above leaves the transaction uncommitted, and disposing it in finally rolls
   // back.
   await tx.CommitAsync();
   return Ok(new{success=true,message="حُفظ الربط؛ سيُفحص حساب الموقع قبل المزامنة. الإيقاف يرسل إلغاء الصلاحيات عند توفر الاتصال."});
  }finally{if(tx!=null)await tx.DisposeAsync();}
 }
 /// <summary>
 /// An unconfigured site still returns 200 with configured=false; otherwise the snapshot comes from
 /// the in-memory state for this gym and the binding's branch.
 /// </summary>
 [HttpGet("status")] public async Task<IActionResult> Get(){var settings=await CurrentSite();return settings==null?Ok(new{configured=false,gymId=GymId,service="cloud",branch=Db.OperatorBranch,message=Db.OperatorBranch.HasValue?"لم يُعدّ ربط cAccess لهذا الفرع":"لم يُعدّ ربط cAccess لهذه الصالة"}):Ok(registry.State(GymId,settings.BranchId).Snapshot(settings));}
 /// <summary>
 /// RequestRetry returning false means a retry is already pending or too recent, reported as 429.
 /// </summary>
 [HttpPost("retry")] public async Task<IActionResult> Retry(){var settings=await CurrentSite();if(settings==null)return Conflict(new{message="الربط غير معد لهذه الصالة"});if(!registry.State(GymId,settings.BranchId).RequestRetry())return StatusCode(429,new{message="طلب المزامنة قيد المعالجة؛ انتظر 30 ثانية قبل إعادة الطلب"});
 await audit.Log("caccess.retry","gym",GymId,null,null,GymId);return Accepted(new{accepted=true,message="تم طلب مزامنة الصلاحيات؛ حدّث الحالة لمتابعة النتيجة"});}
 /// <summary>
 /// Both routes share this action; only the "/search" path enables paging and the wrapped response.
 /// </summary>
 [HttpGet("members")][HttpGet("members/search")] public async Task<IActionResult> Members([FromQuery] string? search,[FromQuery] Guid? memberId,[FromQuery] int take=30,[FromQuery] int skip=0){
  var settings=await CurrentSite()??new CAccessSettings();var state=registry.State(GymId,settings.BranchId);var query=Db.TenantMembers.AsNoTracking().Where(m=>m.GymId==GymId&&!m.IsDeleted);
  if(memberId is{}id)query=query.Where(m=>m.Id==id);
  // A "CGYM-" prefix is stripped case-insensitively before parsing, so the MemberId values this
  // endpoint emits can be pasted back as search terms; the name match still uses the full trimmed
  // term.
  if(!string.IsNullOrWhiteSpace(search)){var term=search.Trim();if(term.Length>200)return BadRequest(new{message="نص البحث طويل جداً"});var raw=term.StartsWith("CGYM-",StringComparison.OrdinalIgnoreCase)?term[5..]:term;var byId=Guid.TryParse(raw,out var mid);query=query.Where(m=>m.FullName.Contains(term)||(byId&&m.Id==mid));}
  // The total is counted before paging. take is clamped to 1..100 and skip floors at 0, so
  // take=500&skip=-5 becomes take=100, skip=0. Ordering by name then Id keeps pages stable when
  // names repeat.
  var total=await query.CountAsync();var paged=Request.Path.Value!.EndsWith("/search");var size=paged?Math.Clamp(take,1,100):int.MaxValue;var offset=paged?Math.Max(0,skip):0;var members=await query.OrderBy(m=>m.FullName).ThenBy(m=>m.Id).Skip(offset).Take(size).ToListAsync();
  // Members project as enabled only when the binding is on, belongs to this gym and the gym is
  // licensed; without a branch the permitted set is empty.
  var ids=members.Select(m=>m.Id).ToArray();var memberships=await Db.TenantMemberships.AsNoTracking().Where(m=>m.GymId==GymId&&ids.Contains(m.MemberId)&&!m.IsDeleted).ToListAsync();var now=DateTime.UtcNow;var enabled=settings.Enabled&&settings.GymId==GymId&&await TenantBranchAccessService.Licensed(Db,GymId,now);var permitted=settings.BranchId.HasValue?await TenantBranchAccessService.AllowedMemberships(Db,GymId,settings.BranchId.Value,memberships):new HashSet<Guid>();
  // Members with no projectable membership report "no-membership"; bridge state is attached only
  // when the settings belong to this gym.
  var rows=members.Select(m=>{var value=CAccessMembershipProjection.Project(memberships.Where(x=>x.MemberId==m.Id),m,settings.SiteCode,now,enabled,permitted);return new{m.Id,m.FullName,MemberId="CGYM-"+m.Id.ToString("N"),status=value?.Status??"no-membership",validUntil=value?.ValidUntil,bridge=settings.GymId==GymId?state.MemberSnapshot(m.Id,value):null};}).ToArray();
  return paged?Ok(new{total,take=size,skip=offset,items=rows}):Ok(rows);
 }
 /// <summary>
 /// A binding whose site code differs from the primary binding is versioned under its branch key;
 /// the primary binding and an unassigned legacy binding use the gym key. Branch-scoped operators
 /// see only their own branch.
 /// </summary>
 [HttpGet("branches")] public async Task<IActionResult> BranchBindings(){var settings=await registry.Bindings(Db,GymId);var names=await Db.GymBranches.Where(b=>b.GymId==GymId&&!b.IsDeleted).ToDictionaryAsync(b=>b.Id,b=>b.Name);var old=await registry.Settings(Db,GymId);var versions=new Dictionary<Guid,string>();foreach(var s in settings.Where(s=>s.BranchId.HasValue))versions[s.BranchId.Value]=await Version(s.SiteCode!=old?.SiteCode?CAccessTenantRegistry.BranchKey(GymId,s.BranchId.Value):CAccessTenantRegistry.Key(GymId));var legacyVersion=await Version(CAccessTenantRegistry.Key(GymId));return Ok(settings.Where(s=>Db.OperatorBranch is{}only?s.BranchId==only:true).Select(s=>new{version=!s.BranchId.HasValue?legacyVersion:versions[s.BranchId.Value],s.BranchId,branchName=!s.BranchId.HasValue?"ربط الصالة القديم — يحتاج إسنادًا لفرع":names.GetValueOrDefault(s.BranchId.Value),replacement=s.SiteCode==old?.SiteCode&&s.BranchId==old?.BranchId,s.Enabled,s.BaseUrl,s.SiteCode,s.PollSeconds,tokenConfigured=!string.IsNullOrEmpty(s.Token),bridge=registry.State(GymId,s.BranchId).Snapshot(s)}));}
 [HttpPut("branches/{branchId:guid}")][Authorize(Roles="SuperAdmin")] public async Task<IActionResult> BranchConfigure(Guid branchId,CAccessConfigurationDto dto){
  // The regex enforces 1 to 64 characters, and a null site code fails because it is tested as an
  // empty string.
  if(!registry.AllowedUrl(dto.BaseUrl)||dto.PollSeconds<30||dto.PollSeconds>3600||dto.Token?.Length>4096||!Regex.IsMatch(dto.SiteCode??"","^[a-zA-Z0-9_-]{1,64}$"))return BadRequest();
  var tx=await Db.Database.BeginTransactionAsync();try{await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"caccess-config:"+GymId}))");await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:"+GymId}))");
  if(!await Db.GymBranches.AnyAsync(b=>b.Id==branchId&&b.GymId==GymId&&b.IsActive&&!b.IsDeleted))return NotFound();
  // Unlike Configure, the version is always checked; a branch with no saved row has version "0",
  // so a first save must send "0".
  if(dto.Version!=await Version(CAccessTenantRegistry.BranchKey(GymId,branchId)))return Conflict(new{message="تغير ربط الموقع؛ حدّث الصفحة قبل الحفظ"});
  // A legacy binding with no branch blocks new sites until it is assigned, the primary binding's
  // branch must be edited through Configure, and site codes stay unique across branches.
  if(dto.BranchId.HasValue&&dto.BranchId!=branchId)return BadRequest();var current=await registry.Settings(Db,GymId);if(current!=null&&current.BranchId==null)return Conflict(new{message="أسند الربط القديم إلى فرعه قبل إضافة مواقع جديدة"});if(current!=null&&current.BranchId==branchId)return Conflict(new{message="هذا فرع الربط الأساسي؛ حدّثه من إعداد الربط الأساسي"});if((await registry.Bindings(Db,GymId)).Any(b=>b.BranchId!=branchId&&b.SiteCode==dto.SiteCode))return Conflict(new{message="رمز الموقع مستخدم لفرع آخر"});var existing=await registry.Settings(Db,GymId,branch:branchId);var token=!string.IsNullOrWhiteSpace(dto.Token)?dto.Token.Trim():existing?.Token;if(string.IsNullOrWhiteSpace(token))return BadRequest(new{message="يلزم رمز حساب cAccess مخصص لهذا الموقع"});
  // Stored under the branch key, so BranchBindings reads this row's version from BranchKey.
  var stored=new CAccessTenantConfiguration(dto.Enabled,dto.BaseUrl.TrimEnd('/'),dto.SiteCode,dto.PollSeconds,protector.Protect(token,GymId),branchId);var key=CAccessTenantRegistry.BranchKey(GymId,branchId);var row=await Db.SystemSettings.SingleOrDefaultAsync(r=>r.Key==key);if(row==null)Db.SystemSettings.Add(row=new CloudSystemSetting{Key=key});row.Value=JsonSerializer.Serialize(stored);row.IsDeleted=false;row.LastModifiedAt=DateTime.UtcNow;await Db.SaveChangesAsync();await audit.Log("caccess.branch-configure","branch",branchId,null,new{stored.Enabled,stored.SiteCode,stored.PollSeconds,tokenChanged=!string.IsNullOrWhiteSpace(dto.Token)},GymId);await tx.CommitAsync();return Ok(new{success=true,message="حُفظ الربط. التحقق من هوية حساب الموقع والمزامنة يتبعان؛ هذا ليس إثبات دخول جهاز."});}finally{if(tx!=null)await tx.DisposeAsync();}}
 /// <summary>
 /// Branch-scoped operators may retry only their own branch.
 /// </summary>
 [HttpPost("branches/{branchId:guid}/retry")] public async Task<IActionResult> BranchRetry(Guid branchId){if(Db.OperatorBranch is{} only&&branchId!=only)return Forbid();var settings=(await registry.Bindings(Db,GymId)).SingleOrDefault(s=>s.BranchId==branchId);if(settings==null)return NotFound();if(!registry.State(GymId,branchId).RequestRetry())return StatusCode(429);await audit.Log("caccess.branch-retry","branch",branchId,null,null,GymId);return Accepted(new{accepted=true});}
}
}
