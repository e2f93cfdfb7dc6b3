/*
 * Serves tenant-scoped HTTP endpoints for per-branch product stock: turning branch stock on once,
 * reading balances and history, and posting adjustments, transfers and transfer reversals. Each
 * write opens a transaction, calls TenantInventoryService.Lock for the gym, then takes a
 * transaction-scoped Postgres advisory lock keyed on "branches:" plus the gym id before checking
 * branches, so checks and writes for one gym run one at a time. Adjust, Transfer and Reverse all
 * go through Operate, which uses the client's RequestId as both the idempotency key and the new
 * operation's id and checks the source balance version optimistically. Non-owner roles reach only
 * their own branch through Visible.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudServer.Controllers;

[ApiController,Route("cloud-api/tenant/inventory"),Authorize(Roles="SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer"),TenantScope("gym_owner")]
public sealed class TenantInventoryController : TenantBaseController
{
 /// <summary>
 /// Owners is the role list for enable, transfer and reverse, while adjust also admits
 /// BranchManager and Accountant.
 /// </summary>
 TenantInventoryService _inventory;IAuditService _audit;const string Owners="SuperAdmin,GymOwner";
 public TenantInventoryController(CloudDb db,TenantInventoryService inventory,IAuditService audit):base(db){_inventory=inventory;_audit=audit;}
 /// <summary>
 /// Visible lets owners name any branch id and everyone else only the branch in their claims; it
 /// does not check that the branch belongs to the gym, so callers check that separately.
 /// </summary>
 bool Owner=>User.IsInRole("SuperAdmin")||User.IsInRole("GymOwner"); bool Visible(Guid branch)=>Owner||(branch==CurrentUser.GetBranchId());
 [HttpGet("configuration")] public async Task<IActionResult> Configuration()=>Ok(new{enabled=await _inventory.Enabled(GymId),operatorBranchId=Db.OperatorBranch});
 /// <summary>
 /// Non-owners get only their own branch; deleted branches are excluded for everyone.
 /// </summary>
 [HttpGet("branches")] public async Task<IActionResult> Branches()=>Ok(await Db.GymBranches.Where(b=>b.GymId==GymId&&!b.IsDeleted&&(Owner||b.Id==CurrentUser.GetBranchId())).Select(b=>new{b.Id,b.Name,b.IsActive}).ToListAsync());
 [HttpPost("enable"),Authorize(Roles=Owners)] public async Task<IActionResult>Enable(InventoryEnableDto dto){
  // Confirmation is required because enabling assigns all existing product stock to the chosen
  // branch.
  if(!dto.Confirmed)return BadRequest(new{message="أكّد إسناد المخزون الحالي إلى الفرع المختار"});await using var tx=await Db.Database.BeginTransactionAsync();
  await TenantInventoryService.Lock(Db,GymId);TenantInventoryConfig?config=await Db.TenantInventoryConfigs.SingleOrDefaultAsync(c=>c.GymId==GymId);
  // Repeating enable with the same opening branch returns success, which makes the call
  // idempotent; naming a different branch is a conflict.
  if(config?.BranchStockEnabled==true)return config.OpeningBranchId==dto.OpeningBranchId?Ok(new{enabled=true}):Conflict(new{message="مخزون الفروع مفعّل بالفعل"});
  // The advisory lock is held until the transaction ends, keeping the branch active check and the
  // stock moves together.
  await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:"+GymId}))");if(!await _inventory.ActiveBranch(GymId,dto.OpeningBranchId))return BadRequest(new{message="اختر فرعًا نشطًا للصالة"});
  // Only a newly created config is Detached and needs Add; a config loaded above is already
  // tracked.
  config??=new TenantInventoryConfig{GymId=GymId};if(Db.Entry(config).State==EntityState.Detached)Db.TenantInventoryConfigs.Add(config);config.BranchStockEnabled=true;config.OpeningBranchId=dto.OpeningBranchId;
  List<TenantProduct> products=await Db.TenantProducts.Where(p=>p.GymId==GymId&&!p.IsDeleted).ToListAsync();
  // Only products with a positive StockQuantity get an "Opening" movement into the branch, sourced
  // from config.Id; zero or negative quantities create nothing.
  foreach(TenantProduct product in products.Where(p=>p.StockQuantity>0))await _inventory.Move(product,dto.OpeningBranchId,product.StockQuantity,"Opening",config.Id,"إسناد المخزون السابق",false);
  // If anything throws before CommitAsync, disposing the transaction rolls back the config and all
  // opening movements.
  await Db.SaveChangesAsync();await _audit.Log("inventory.enable","inventory",config.Id,null,new{dto.OpeningBranchId},GymId);await tx.CommitAsync();return Ok(new{enabled=true});}
 /// <summary>
 /// Pages 50 products by name, clamping skip to at least 0, and counts total before paging; a
 /// product with no branch stock row shows quantity 0 and version 0, the version Operate then
 /// expects.
 /// </summary>
 [HttpGet("balances")] public async Task<IActionResult>Balances(Guid branchId,string? search,int skip=0){if(!Visible(branchId))return Forbid();if(!await Db.GymBranches.AnyAsync(b=>b.Id==branchId&&b.GymId==GymId&&!b.IsDeleted))return NotFound();var q=Db.TenantProducts.AsNoTracking().Where(p=>p.GymId==GymId&&!p.IsDeleted);if(!string.IsNullOrWhiteSpace(search))q=q.Where(p=>p.Name.Contains(search)||p.Barcode!=null&&p.Barcode.Contains(search));var total=await q.CountAsync();var rows=await q.OrderBy(p=>p.Name).Skip(Math.Max(0,skip)).Take(50).Select(p=>new{p.Id,p.Name,p.Barcode,p.IsActive,p.LowStockThreshold,Quantity=Db.TenantBranchStocks.Where(s=>s.GymId==GymId&&s.BranchId==branchId&&s.ProductId==p.Id).Select(s=>(int?)s.Quantity).SingleOrDefault()??0,Version=Db.TenantBranchStocks.Where(s=>s.GymId==GymId&&s.BranchId==branchId&&s.ProductId==p.Id).Select(s=>(int?)s.Version).SingleOrDefault()??0}).ToListAsync();return Ok(new{total,rows});}
 /// <summary>
 /// Version 0 for a missing row is what the client sends back as ExpectedVersion for a first
 /// operation.
 /// </summary>
 [HttpGet("balance/{branchId:guid}/{productId:guid}")] public async Task<IActionResult> Balance(Guid branchId,Guid productId){if(!Visible(branchId))return Forbid();if(!await Db.GymBranches.AnyAsync(b=>b.Id==branchId&&b.GymId==GymId&&!b.IsDeleted)||!await Db.TenantProducts.AnyAsync(p=>p.Id==productId&&p.GymId==GymId&&!p.IsDeleted))return NotFound();TenantBranchStock? stock=await Db.TenantBranchStocks.AsNoTracking().SingleOrDefaultAsync(s=>s.GymId==GymId&&s.BranchId==branchId&&s.ProductId==productId);return Ok(new{quantity=stock?.Quantity??0,version=stock?.Version??0});}
 /// <summary>
 /// Non-owners see operations where their branch is the source or the destination; a name subquery
 /// gives null when no row in the gym matches.
 /// </summary>
 [HttpGet("operations")] public async Task<IActionResult> Operations(int skip=0){var q=Db.TenantStockOperations.AsNoTracking().Where(o=>o.GymId==GymId&&(Owner||o.FromBranchId==CurrentUser.GetBranchId()||o.ToBranchId==CurrentUser.GetBranchId()));var total=await q.CountAsync();var rows=await q.OrderByDescending(o=>o.CreatedAt).Skip(Math.Max(0,skip)).Take(50).Select(o=>new{o.Id,o.ProductId,o.FromBranchId,o.ToBranchId,o.Quantity,o.Kind,o.ReversalOfId,o.ReversedById,o.CreatedAt,ProductName=Db.TenantProducts.Where(p=>p.Id==o.ProductId&&p.GymId==GymId).Select(p=>p.Name).FirstOrDefault(),FromBranchName=Db.GymBranches.Where(b=>b.Id==o.FromBranchId&&b.GymId==GymId).Select(b=>b.Name).FirstOrDefault(),ToBranchName=Db.GymBranches.Where(b=>b.Id==o.ToBranchId&&b.GymId==GymId).Select(b=>b.Name).FirstOrDefault()}).ToListAsync();return Ok(new{total,rows});}
 /// <summary>
 /// The role filter is applied first, so a non-owner who sends no branchId still sees only their
 /// own branch's movements.
 /// </summary>
 [HttpGet("movements")] public async Task<IActionResult>Movements(Guid?branchId,Guid?productId,int skip=0){if(branchId.HasValue&&!Visible(branchId.Value))return Forbid();var q=Db.TenantStockMovements.Where(m=>m.GymId==GymId&&(Owner||m.BranchId==CurrentUser.GetBranchId()));if(branchId!=null)q=q.Where(m=>m.BranchId==branchId);if(productId!=null)q=q.Where(m=>m.ProductId==productId);var total=await q.CountAsync();var rows=await q.OrderByDescending(m=>m.CreatedAt).Skip(Math.Max(0,skip)).Take(50).Select(m=>new{m.Id,m.BranchId,m.ProductId,m.Delta,m.BalanceAfter,m.Kind,m.SourceId,m.Reason,m.CreatedAt,ProductName=Db.TenantProducts.Where(p=>p.Id==m.ProductId&&p.GymId==GymId).Select(p=>p.Name).FirstOrDefault(),BranchName=Db.GymBranches.Where(b=>b.Id==m.BranchId&&b.GymId==GymId).Select(b=>b.Name).FirstOrDefault()}).ToListAsync();return Ok(new{total,rows});}
 /// <summary>
 /// Adjustments take a signed quantity and no destination branch.
 /// </summary>
 [HttpPost("adjust"),Authorize(Roles="SuperAdmin,GymOwner,BranchManager,Accountant")] public Task<IActionResult> Adjust(InventoryOperationDto dto)=>Operate(dto,false);
 [HttpPost("transfer"),Authorize(Roles=Owners)] public Task<IActionResult> Transfer(InventoryOperationDto dto)=>Operate(dto,true);
 /// <summary>
 /// Reverse swaps the original transfer's branches and keeps its quantity; for example, reversing 5
 /// moved from A to B moves 5 from B back to A, with ExpectedVersion checked against B.
 /// </summary>
 [HttpPost("transfers/{id:guid}/reverse"),Authorize(Roles=Owners)]
 public async Task<IActionResult>Reverse(Guid id,InventoryReverseDto dto){TenantStockOperation?original=await Db.TenantStockOperations.AsNoTracking().SingleOrDefaultAsync(o=>o.Id==id&&o.GymId==GymId&&o.Kind=="Transfer");if(original==null)return NotFound();return await Operate(new InventoryOperationDto(dto.RequestId,original.ProductId,original.ToBranchId!.Value,original.FromBranchId,original.Quantity,dto.ExpectedVersion,dto.Reason),true,id);}
 async Task<IActionResult> Operate(InventoryOperationDto dto,bool transfer,Guid? reverseId=null){
  // Quantity must be nonzero and within ±1,000,000; a transfer also needs a quantity of at least 1
  // and a distinct destination, so an adjustment of -3 passes but a transfer of -3 is rejected.
  if(dto.RequestId==Guid.Empty||dto.Quantity==0||dto.Quantity is < -1000000 or >1000000||string.IsNullOrWhiteSpace(dto.Reason)||transfer&&(dto.Quantity<1||dto.ToBranchId==null||dto.FromBranchId==dto.ToBranchId)||!transfer&&dto.ToBranchId!=null)return BadRequest(new{message="راجع الكمية والسبب والفرعين"});
  // The hash covers the gym, actor, operation kind, the whole dto and the reversal target, so only
  // a retry with an identical body matches; a changed reason or version gives a different hash.
  if(!Visible(dto.FromBranchId)||dto.ToBranchId!=null&&!Visible(dto.ToBranchId!.Value))return Forbid();Guid actor=CurrentUser.GetUserId()!.Value;string hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{GymId,actor,transfer,dto,reversalOf=reverseId}))));await using var tx=await Db.Database.BeginTransactionAsync();
  // The RequestId lookup runs after the lock, so concurrent retries in one gym cannot both pass; a
  // match from another gym or with another hash is a conflict.
  await TenantInventoryService.Lock(Db,GymId);TenantStockOperation? sub=await Db.TenantStockOperations.SingleOrDefaultAsync(o=>o.Id==dto.RequestId);if(sub!=null)return sub.GymId==GymId&&sub.RequestHash==hash?Ok(new{operationId=sub.Id,duplicate=true}):Conflict(new{message="معرف العملية مستخدم لطلب آخر"});
  TenantStockOperation? original=null;
  // The original is reloaded as tracked inside the lock, so the ReversedById check and its later
  // update stay consistent and a second reversal is refused.
  if(reverseId!=null){original=await Db.TenantStockOperations.SingleOrDefaultAsync(o=>o.Id==reverseId&&o.GymId==GymId&&o.Kind=="Transfer");if(original==null)return NotFound();if(original.ReversedById!=null)return Conflict(new{message="التحويل معكوس بالفعل؛ راجع سجل الحركات"});}
  // Duplicates return before this check, so replays of earlier operations still succeed.
  if(!await _inventory.Enabled(GymId))return Conflict(new{message="فعّل مخزون الفروع أولًا"});await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:"+GymId}))");
  if(!await _inventory.ActiveBranch(GymId,dto.FromBranchId)||dto.ToBranchId!=null&&!await _inventory.ActiveBranch(GymId,dto.ToBranchId!.Value))return BadRequest(new{message="اختر فروعًا نشطة تابعة للصالة"});
  // Only the source branch version is compared; the destination balance carries no version check.
  TenantProduct? product=await Db.TenantProducts.SingleOrDefaultAsync(p=>p.Id==dto.ProductId&&p.GymId==GymId&&!p.IsDeleted);if(product==null)return NotFound();TenantBranchStock sourceBalance=await _inventory.Balance(GymId,dto.FromBranchId,product.Id);if(sourceBalance.Version!=dto.ExpectedVersion)return Conflict(new{message="تغير رصيد المخزون؛ حدّثه وابدأ عملية جديدة"});
  // The source delta is negative for transfers and the signed quantity for adjustments; the final
  // flag is true only for adjustments. A false result returns before SaveChangesAsync, so nothing
  // is saved.
  if(!await _inventory.Move(product,dto.FromBranchId,transfer?-dto.Quantity:dto.Quantity,reverseId!=null?"TransferReversalOut":transfer?"TransferOut":"Adjustment",dto.RequestId,dto.Reason,!transfer))return Conflict(new{message="الرصيد غير كافٍ أو الكمية تتجاوز الحد"});
  // The destination is credited with the positive quantity under the same RequestId as the source
  // debit.
  if(transfer&&!await _inventory.Move(product,dto.ToBranchId!.Value,dto.Quantity,reverseId!=null?"TransferReversalIn":"TransferIn",dto.RequestId,dto.Reason,false))return Conflict(new{message="رصيد الفرع المستلم يتجاوز الحد"});
  // The operation's primary key is RequestId, which is what the duplicate lookup finds; setting
  // ReversedById links the original to its reversal, and both are saved in one SaveChangesAsync.
  Db.TenantStockOperations.Add(new(){Id=dto.RequestId,GymId=GymId,ProductId=product.Id,FromBranchId=dto.FromBranchId,ToBranchId=dto.ToBranchId,Quantity=dto.Quantity,Kind=reverseId!=null?"TransferReversal":transfer?"Transfer":"Adjustment",ReversalOfId=reverseId,RequestHash=hash,OperatorId=actor});if(original!=null)original.ReversedById=dto.RequestId;await Db.SaveChangesAsync();await _audit.Log(reverseId!=null?"inventory.transfer-reverse":transfer?"inventory.transfer":"inventory.adjust","stock-operation",dto.RequestId,null,new{dto.ProductId,dto.Quantity,dto.FromBranchId,dto.ToBranchId},GymId);await tx.CommitAsync();return Ok(new{operationId=dto.RequestId,duplicate=false});
 }}
