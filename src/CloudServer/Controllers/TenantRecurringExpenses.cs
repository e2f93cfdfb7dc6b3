/*
 * Exposes the current gym's recurring expense rules: listing, creating, updating, switching them
 * on or off, reading their generated occurrences, and triggering generation. Create, update and
 * status changes each run inside one database transaction holding a PostgreSQL advisory lock keyed
 * on the gym, so concurrent writes for one gym run one at a time. Create is idempotent on the
 * client's RequestId, which becomes the rule's Id. Update and status changes require the caller's
 * Version to match the stored one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
namespace CloudServer.Controllers;
[ApiController][Route("cloud-api/tenant/recurring-expenses")][Authorize(Roles="SuperAdmin,GymOwner,BranchManager,Accountant")][TenantScope("gym_owner")][SwaggerGroup("tenant")]
public sealed class TenantRecurringExpensesController(CloudDb db,IAuditService audit,RecurringExpenseService generator):TenantBaseController(db){readonly IAuditService audit=audit;readonly RecurringExpenseService generator=generator;
 /// <summary>
 /// Every read and edit starts from this query, so rules of other gyms and soft-deleted rules never
 /// match.
 /// </summary>
 IQueryable<TenantRecurringExpense>Rules=>Db.TenantRecurringExpenses.Where(r=>r.GymId==GymId&&!r.IsDeleted);
 /// <summary>
 /// The transaction-scoped lock is released only at commit or rollback, so it must be taken after a
 /// transaction has begun.
 /// </summary>
 Task Lock()=>Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"recurring-expenses:"+GymId}))");
 /// <summary>
 /// The cap of 100 matches the per-gym rule limit enforced in Save; Id breaks ties between equal
 /// due dates so the order is stable.
 /// </summary>
 [HttpGet] public async Task<IActionResult>List()=>Ok(await Rules.AsNoTracking().OrderBy(r=>r.NextDueAt).ThenBy(r=>r.Id).Take(100).ToListAsync());
 [HttpPost] public Task<IActionResult>Create(RecurringExpenseDto dto)=>Save(null,dto);
 [HttpPut("{id:guid}")] public Task<IActionResult>Update(Guid id,RecurringExpenseDto dto)=>Save(id,dto);
 /// <summary>
 /// Exactly one interval must be set: days 30 with months 0 passes, both zero fails. Amount 12.345
 /// fails the two-decimal check. The branches lock is taken before the rule lock. An operator tied
 /// to a branch is forced onto it, and naming a different branch is forbidden. Any early return
 /// disposes the uncommitted transaction, which rolls it back.
 /// </summary>
 async Task<IActionResult>Save(Guid?id,RecurringExpenseDto dto){if(dto.RequestId==Guid.Empty||string.IsNullOrWhiteSpace(dto.Description)||decimal.Round(dto.Amount,2)!=dto.Amount||dto.PaymentMethod is< 0 or >2||dto.NextDueAt.Year<2000||dto.NextDueAt>DateTime.UtcNow.AddYears(2)||!((dto.IntervalDays is>=1 and<=365&&dto.IntervalMonths==0)||(dto.IntervalMonths is>=1 and<=12&&dto.IntervalDays==0)))return BadRequest(new{error="راجع مبلغ المصروف ودقة منزلتين والتاريخ، واختر تكرارًا بالأيام أو الأشهر"});await using var tx=await Db.Database.BeginTransactionAsync();await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:"+GymId}))");await Lock();var branch=Db.OperatorBranch??dto.BranchId;if(Db.OperatorBranch!=null&&dto.BranchId!=null&&dto.BranchId!=Db.OperatorBranch)return Forbid();
 if(branch!=null&&!await Db.GymBranches.AnyAsync(b=>b.Id==branch&&b.GymId==GymId&&b.IsActive&&!b.IsDeleted))return BadRequest(new{error="فرع المصروف غير صالح"});
 if(dto.CategoryId!=null&&!await Db.TenantExpenseCategories.AnyAsync(c=>c.Id==dto.CategoryId&&c.GymId==GymId&&c.IsActive&&!c.IsDeleted))return BadRequest(new{error="تصنيف المصروف غير صالح"});
 // The hash covers the trimmed, normalised fields, so a retry with identical content produces the
 // same value.
 var due=DateTime.SpecifyKind(dto.NextDueAt.Date,DateTimeKind.Utc);var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{GymId,branch,Description=dto.Description.Trim(),dto.Amount,dto.PaymentMethod,dto.IntervalDays,dto.IntervalMonths,due,dto.CategoryId,dto.IsActive,dto.AnchorDay}))));
 // Filters are ignored so a RequestId already used by any row, even another gym's or a deleted
 // one, is caught. The same gym and hash returns the stored rule, and anything else conflicts.
 if(id==null){var existing=await Db.TenantRecurringExpenses.IgnoreQueryFilters().SingleOrDefaultAsync(r=>r.Id==dto.RequestId);if(existing!=null)return existing.GymId==GymId&&existing.CreationHash==hash?Ok(existing):Conflict(new{error="معرّف العملية مستخدم"});if(await Db.TenantRecurringExpenses.IgnoreQueryFilters().CountAsync(r=>r.GymId==GymId&&!r.IsDeleted)>=100)return Conflict(new{error="حد المصروفات الدورية 100 قاعدة للصالة"});}
 // A new rule needs a signed-in user id; .Value throws when it is missing.
 var rule=id==null?new TenantRecurringExpense{Id=dto.RequestId,GymId=GymId,CreatedBy=CurrentUser.GetUserId()!.Value,CreationHash=hash}:await Rules.SingleOrDefaultAsync(r=>r.Id==id);if(rule==null)return NotFound();if(id!=null&&dto.Version!=rule.Version)return Conflict(new{error="تغيرت القاعدة؛ حدّثها قبل الحفظ"});
 // Without an explicit AnchorDay, a NextDueAt on day 31 sets AnchorDay to 31.
 rule.Description=dto.Description.Trim();rule.Amount=dto.Amount;rule.PaymentMethod=dto.PaymentMethod;rule.IntervalDays=dto.IntervalDays;rule.IntervalMonths=dto.IntervalMonths;rule.NextDueAt=due;rule.AnchorDay=dto.AnchorDay??due.Day;rule.BranchId=branch;rule.CategoryId=dto.CategoryId;rule.IsActive=dto.IsActive;if(id!=null){rule.Version++;rule.UpdatedAt=DateTime.UtcNow;}else Db.TenantRecurringExpenses.Add(rule);
 // The commit comes after the audit call, so if auditing throws, the saved rule is rolled back.
 await Db.SaveChangesAsync();await audit.Log(id==null?"expense.recurring-create":"expense.recurring-update","recurring-expense",rule.Id,null,new{rule.Description,rule.Amount,rule.NextDueAt,rule.IsActive},GymId);await tx.CommitAsync();return Ok(rule);}
 /// <summary>
 /// Only IsActive changes here. The new Version is returned so the client can send it with its next
 /// edit.
 /// </summary>
 [HttpPut("{id:guid}/status")] public async Task<IActionResult>Status(Guid id,RecurringStatusDto dto){await using var tx=await Db.Database.BeginTransactionAsync();await Lock();var rule=await Rules.SingleOrDefaultAsync(r=>r.Id==id);if(rule==null)return NotFound();if(dto.Version!=rule.Version)return Conflict(new{error="تغيرت القاعدة؛ حدّثها قبل الحفظ"});rule.IsActive=dto.IsActive;rule.Version++;rule.UpdatedAt=DateTime.UtcNow;await Db.SaveChangesAsync();await audit.Log("expense.recurring-status","recurring-expense",id,null,new{rule.IsActive},GymId);await tx.CommitAsync();return Ok(new{rule.Version});}
 /// <summary>
 /// The ownership check comes first so another gym's rule id gives 404. Paging is clamped: skip
 /// below zero becomes 0, take=500 becomes 100. IsVoided shows whether the linked expense is
 /// soft-deleted.
 /// </summary>
 [HttpGet("{id:guid}/occurrences")] public async Task<IActionResult>History(Guid id,int skip=0,int take=50){if(!await Rules.AnyAsync(r=>r.Id==id))return NotFound();var rows=await Db.TenantRecurringExpenseOccurrences.Join(Db.TenantExpenses,o=>new{o.GymId,Id=o.ExpenseId},e=>new{e.GymId,Id=e.Id},(o,e)=>new{occurrence=o,expense=e}).Where(x=>x.occurrence.GymId==GymId&&x.occurrence.RuleId==id).OrderByDescending(x=>x.occurrence.DueAt).ThenBy(x=>x.occurrence.Id).Select(x=>new{x.occurrence.Id,x.occurrence.ExpenseId,x.occurrence.DueAt,x.expense.Amount,x.expense.Currency,x.expense.ApprovalStatus,IsVoided=x.expense.IsDeleted}).Skip(Math.Max(0,skip)).Take(Math.Clamp(take,1,100)).ToListAsync();return Ok(rows);}
 /// <summary>
 /// The user id may be null here; generation itself happens in RecurringExpenseService.
 /// </summary>
 [HttpPost("generate")] public async Task<IActionResult>Generate()=>Ok(await generator.Generate(GymId,CurrentUser.GetUserId()));
}
