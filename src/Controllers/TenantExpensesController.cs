/*
 * Serves one gym's expense records over HTTP: listing, totals, create, edit, approval, soft delete
 * and category upkeep, with every expense query filtered to the current GymId. Each expense write
 * runs inside a database transaction that first takes PostgreSQL advisory locks through TryLocks,
 * so concurrent writers wait for one another, and a lock timeout becomes a 409 with Retry-After.
 * Create is idempotent: the client's RequestId becomes the expense Id, and a SHA-256 hash of the
 * request is stored in the expense.create audit entry so a retry can be matched against it. Edits
 * send an expense back to pending approval, and Approve requires a second approver for a user's
 * own expense unless an owner uses an explicit override.
 */
using System.Text;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CloudServer.Controllers;

/// <summary>
/// Every action reads Db, GymId and CurrentUser from TenantBaseController, and the role lists on
/// write actions repeat the class-level list.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/expenses")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
[TenantScope("gym_owner")]
[SwaggerGroup(new[] { "tenant" })]
public class TenantExpensesController : TenantBaseController
{
    // Receives one entry per expense write; Create later reads its own expense.create entries back
    // from Db.AuditLogs to check retries.
    private readonly IAuditService _audit;

    public const string Writers = "SuperAdmin,GymOwner,BranchManager,Accountant";
    public const string Readers = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer";

    public TenantExpensesController(CloudDb db, IAuditService audit) : base(db)
        => _audit = audit;

    // Base query for one gym's undeleted expenses with an optional whole-day UTC range; passing
    // null for both bounds gives the unfiltered base used to load a single row.
    private IQueryable<TenantExpense> Query(DateTime? from, DateTime? to)
    {
        var q = Db.TenantExpenses.Where(x => x.GymId == GymId && !x.IsDeleted);
        if (from.HasValue)
        {
            q = q.Where(x => x.Date >= DateTime.SpecifyKind(from.Value.Date, DateTimeKind.Utc));
        }

        if (to.HasValue)
        {
            // to = day E becomes an exclusive bound at midnight of E+1, so a row stamped at any
            // time on day E is still included.
            var end = DateTime.SpecifyKind(to.Value.Date.AddDays(1), DateTimeKind.Utc);
            q = q.Where(x => x.Date < end);
        }

        return q;
    }


    // The creator and approver names come from correlated subqueries on Users, so an unknown user
    // yields a null name instead of dropping the row, and a null Category yields a null name and
    // color.
    private IQueryable<object> Project(IQueryable<TenantExpense> q) => q.Select(x => new
    {
        x.Id, x.GymId, x.CategoryId,
        CategoryName = x.Category == null ? null : x.Category!.Name,
        CategoryColor = x.Category == null ? null : x.Category!.Color,
        x.Amount, x.Date, x.PaymentMethod, x.Currency, x.SourceKind,
        x.Description, x.Notes, x.AttachmentUrl, x.ReferenceNumber,
        x.ApprovalStatus, x.ApprovedById,
        ApprovedByName = Db.Users.Where(u => u.Id == x.ApprovedById).Select(u => u.FullName).FirstOrDefault(),
        x.ApprovedAt, x.ApprovalNote, x.CreatedById,
        CreatedByName = Db.Users.Where(u => u.Id == x.CreatedById).Select(u => u.FullName).FirstOrDefault(),
        x.CreatedAt
    });

    // SingleAsync throws if the row is absent or soft-deleted, so callers invoke this only after
    // the row is known to exist.
    private async Task<IActionResult> Detail(Guid id)
    {
        var row = await Project(Query(null, null).Where(x => x.Id == id)).SingleAsync();
        return Ok(row);
    }

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] Guid? categoryId, [FromQuery] int? approvalStatus,
        [FromQuery] DateTime? from, [FromQuery] DateTime? to, [FromQuery] string? search,
        [FromQuery] int pageNumber = 1, [FromQuery] int pageSize = 100,
        [FromQuery] Guid? expenseId = null)
    {
        // Filters combine with AND; expenseId lets a client fetch one row in list shape.
        var q = Query(from, to);
        if (expenseId.HasValue) q = q.Where(x => x.Id == expenseId.Value);
        if (categoryId.HasValue)
        {
            q = q.Where(x => x.CategoryId == categoryId);
        }

        if (approvalStatus.HasValue)
        {
            q = q.Where(x => x.ApprovalStatus == approvalStatus);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // && binds tighter than ||, so each side null-checks its own column before matching
            // the text.
            q = q.Where(x => x.Description != null && x.Description.Contains(search) ||
                             x.ReferenceNumber != null && x.ReferenceNumber.Contains(search));
        }

        // Out-of-range paging is corrected rather than rejected: pageNumber 0 becomes 1 and
        // pageSize 1000 becomes 500.
        pageNumber = Math.Max(1, pageNumber);
        pageSize = Math.Clamp(pageSize, 1, 500);
        // Count runs on the filtered query before paging; e.g. pageNumber 3 and pageSize 50 skip
        // 100 rows and take 50, and 101 matches give totalPages = ceil(101/50) = 3.
        var count = await q.CountAsync();
        // CreatedAt breaks ties between expenses that share the same Date.
        var rows = await Project(q.OrderByDescending(x => x.Date).ThenByDescending(x => x.CreatedAt)
                .Skip((pageNumber - 1) * pageSize).Take(pageSize))
            .ToListAsync();
        return Ok(new { items = rows, totalCount = count, pageNumber, pageSize, totalPages = (int)Math.Ceiling(count / (double)pageSize) });
    }

    [HttpGet("summary")]
    public async Task<IActionResult> Summary([FromQuery] DateTime? from, [FromQuery] DateTime? to, [FromQuery] string currency = "IQD")
    {
        // Totals cover only the requested currency, with no conversion, and only IQD or USD are
        // accepted.
        currency = currency.Trim().ToUpperInvariant();
        if (currency is not ("IQD" or "USD")) return BadRequest();
        // All matching rows are loaded with their category, and the totals below are computed in
        // memory.
        var rows = await Query(from, to).Where(x => x.Currency == currency).Include(x => x.Category).AsNoTracking().ToListAsync();
        // Each status gets its own sum and count; byCategory uses approved rows only and groups by
        // CategoryId, so uncategorized expenses form one null-keyed group with a fixed fallback
        // name.
        return Ok(new
        {
            currency,
            approvedTotal = rows.Where(x => x.ApprovalStatus == (int)MoneyApprovalStatus.Approved).Sum(x => x.Amount),
            pendingTotal = rows.Where(x => x.ApprovalStatus == (int)MoneyApprovalStatus.PendingOwner).Sum(x => x.Amount),
            rejectedTotal = rows.Where(x => x.ApprovalStatus == (int)MoneyApprovalStatus.Rejected).Sum(x => x.Amount),
            approvalCount = rows.Count(x => x.ApprovalStatus == (int)MoneyApprovalStatus.Approved),
            pendingCount = rows.Count(x => x.ApprovalStatus == (int)MoneyApprovalStatus.PendingOwner),
            rejectedCount = rows.Count(x => x.ApprovalStatus == (int)MoneyApprovalStatus.Rejected),
            byCategory = rows.Where(x => x.ApprovalStatus == (int)MoneyApprovalStatus.Approved).GroupBy(x => x.CategoryId).Select(g => new
            {
                categoryId = g.Key,
                name = g.First().Category?.Name ?? "غير مصنف",
                color = g.First().Category?.Color,
                total = g.Sum(x => x.Amount),
                count = g.Count()
            })
        });
    }

    // A null category is allowed; otherwise the category must belong to this gym, be undeleted and
    // be active.
    private async Task<bool> ValidCategory(Guid? id)
        => !id.HasValue || await Db.TenantExpenseCategories.AnyAsync(x =>
            x.Id == id && x.GymId == GymId && !x.IsDeleted && x.IsActive);

    // Copies only client-editable fields; Id, GymId, BranchId, the creator and the approval fields
    // are set by callers, who also validate Currency first. The date is cut to its day and marked
    // UTC to match Query's bounds.
    private static void Assign(TenantExpense x, TenantExpenseDto d)
    {
        x.Currency = d.Currency.Trim().ToUpperInvariant();
        x.CategoryId = d.CategoryId;
        x.Amount = d.Amount;
        x.Date = DateTime.SpecifyKind(d.Date.Date, DateTimeKind.Utc);
        x.PaymentMethod = d.PaymentMethod;
        x.Description = d.Description;
        x.Notes = d.Notes;
        x.AttachmentUrl = d.AttachmentUrl;
        x.ReferenceNumber = d.ReferenceNumber;
    }

    [HttpPost]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> Create(TenantExpenseDto dto)
    {
        // RequestId is the idempotency key and also becomes the new expense's Id, so a missing or
        // empty Guid is refused.
        if (dto.RequestId is null || dto.RequestId == Guid.Empty) return BadRequest(new { error = "request_id_required", message = "مرجع محاولة الحفظ مطلوب. حدّث الواجهة ثم أعد حفظ المصروف." });
        var currency = dto.Currency?.Trim().ToUpperInvariant();
        // Amounts may carry at most two decimals: 12.5 passes, while 12.345 fails because it
        // differs from its rounded value.
        if (currency is not ("IQD" or "USD") || dto.Date.Year < 2000 || decimal.Round(dto.Amount, 2) != dto.Amount) return BadRequest(new { message = "تاريخ المصروف أو دقة المبلغ غير صالحة" });
        var userId = CurrentUser.GetUserId();
        if (!userId.HasValue) return Unauthorized();
        // Fixed formats let equivalent retries hash alike: G29 with invariant culture drops
        // trailing zeros, so 12.50 and 12.5 serialize the same, and the date keeps only year,
        // month and day. Gym, branch and user are part of the input, so the same body sent from
        // another context hashes differently.
        var request = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            gymId = GymId,
            branchId = Db.OperatorBranch,
            userId,
            dto.CategoryId,
            amount = dto.Amount.ToString("G29", System.Globalization.CultureInfo.InvariantCulture),
            date = dto.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            paymentMethod = dto.PaymentMethod,
            description = dto.Description,
            notes = dto.Notes,
            attachmentUrl = dto.AttachmentUrl,
            referenceNumber = dto.ReferenceNumber,
            currency = dto.Currency.Trim().ToUpperInvariant()
        }));
        var requestHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(request));
        var tx = await Db.Database.BeginTransactionAsync();
        try
        {
            // The request-id lock serializes retries of one attempt, and the gym-wide expenses
            // lock serializes it with other expense writers.
            if (!await TryLocks($"expense-request:{dto.RequestId.Value}", $"expenses:{GymId}")) return Busy();
            // Query filters are ignored so a soft-deleted or other-gym row with this id is still
            // found rather than inserted a second time.
            var prior = await Db.TenantExpenses.IgnoreQueryFilters().SingleOrDefaultAsync(x => x.Id == dto.RequestId.Value);
            if (prior is not null)
            {
                if (prior.GymId != GymId || prior.CreatedById != userId || prior.BranchId != Db.OperatorBranch) return Conflict(new { error = "expense_request_conflict", message = "مرجع المحاولة مستخدم لعملية أخرى." });
                // The oldest expense.create entry holds the hash recorded at first save; without
                // one, priorHash stays null and the comparison below returns 409.
                var history = await Db.AuditLogs.IgnoreQueryFilters().Where(a => a.GymId == GymId && a.TargetId == prior.Id && a.Action == "expense.create").OrderBy(a => a.CreatedAt).Select(a => a.AfterJson).FirstOrDefaultAsync();
                string? priorHash = null;
                if (history is not null)
                {
                    try
                    {
                        using var json = JsonDocument.Parse(history);
                        if (json.RootElement.TryGetProperty("RequestHash", out var value)) priorHash = value.GetString();
                    }
                    catch (JsonException)
                    {
                        return Conflict(new { error = "expense_history_unavailable", message = "تعذر التحقق من سجل المحاولة الأصلي؛ راجع المصروف المحفوظ قبل إنشاء عملية أخرى." });
                    }
                }
                if (priorHash != requestHash) return Conflict(new { error = "expense_request_conflict", message = "مرجع المحاولة محفوظ لبيانات مختلفة؛ راجع المصروف الأصلي." });
                // A matching retry of a voided expense gets 410, which tells the client it was
                // saved and later deleted, and no new row is made.
                if (prior.IsDeleted) return StatusCode(StatusCodes.Status410Gone, new { error = "expense_already_voided", message = "المصروف حُفظ سابقًا ثم أُلغي. لم يُنشأ مصروف جديد." });
                // Marks the response as the stored result rather than a fresh insert.
                Response.Headers["Idempotency-Replayed"] = "true";
                return await Detail(prior.Id);
            }
            // The category is checked only for new inserts; a retry returns the stored row
            // whatever its category's state now.
            if (!await ValidCategory(dto.CategoryId)) return BadRequest(new { message = "تصنيف المصروف غير صالح لهذه الصالة" });

            var x = new TenantExpense { Id = dto.RequestId.Value, GymId = GymId, BranchId = Db.OperatorBranch, CreatedById = userId };
            Assign(x, dto);
            Db.TenantExpenses.Add(x);
            // The owner notice is saved by the same SaveChanges as the expense.
            Db.OwnerNotifications.Add(new OwnerNotification
            {
                GymId = GymId,
                BranchId = x.BranchId,
                Kind = "expense.pending",
                Title = "مصروف ينتظر الاعتماد",
                Body = $"{x.Amount:0.##} {x.Currency} — {x.Description}",
                Severity = "info"
            });
            await Db.SaveChangesAsync();
            // Written before commit; later retries read RequestHash from this entry.
            await _audit.Log("expense.create", "expense", x.Id,
                null, new { x.Amount, x.CategoryId, RequestHash = requestHash }, GymId);
            await tx.CommitAsync();
            return await Detail(x.Id);
        }
        finally { await tx.DisposeAsync(); }
    }

    [HttpPut("{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> Update(Guid id, TenantExpenseDto dto)
    {
        var tx = await Db.Database.BeginTransactionAsync();
        try
        {
            // Update, Approve and Delete take the same two locks in the same order.
            if (!await TryLocks($"commerce:{GymId}", $"expenses:{GymId}")) return Busy();
            var x = await Query(null, null).SingleOrDefaultAsync(y => y.Id == id);
            if (x == null) return NotFound();
            // Rows with a SourceKind are linked to another record and are not edited here.
            if (x.SourceKind != null) return Conflict(new { message = "مصروف مرتبط بسجل أصلي؛ ألغِ المصروف وسجل التصحيح من مساره الأصلي" });
            if (x.ApprovalStatus == (int)MoneyApprovalStatus.Approved) return Conflict(new { message = "المصروف المعتمد لا يقبل التعديل؛ احذفه وسجل التصحيح" });
            var currency = dto.Currency?.Trim().ToUpperInvariant();
            if (currency is not ("IQD" or "USD") || dto.Date.Year < 2000 || decimal.Round(dto.Amount, 2) != dto.Amount) return BadRequest(new { message = "تاريخ المصروف أو دقة المبلغ غير صالحة" });
            if (!await ValidCategory(dto.CategoryId)) return BadRequest(new { message = "تصنيف المصروف غير صالح لهذه الصالة" });
            // Any accepted edit, including one to a rejected expense, returns it to PendingOwner
            // and clears the previous decision.
            Assign(x, dto); x.UpdatedAt = DateTime.UtcNow;
            x.ApprovalStatus = (int)MoneyApprovalStatus.PendingOwner; x.ApprovedById = null; x.ApprovedAt = null; x.ApprovalNote = null;
            await Db.SaveChangesAsync();
            // Entries with this action and actor count as authorship in Approve's own-expense
            // check.
            await _audit.Log("expense.update", "expense", id, null, new { x.Amount }, GymId);
            await tx.CommitAsync();
            return await Detail(id);
        }
        finally { await tx.DisposeAsync(); }
    }

    // Takes transaction-scoped PostgreSQL advisory locks keyed by hashtext of each string, in the
    // given order; they are released when the caller's transaction commits or is disposed. The
    // two-second budget is shared by all keys with 50 ms polling, so a later key gets only the
    // time left over. A false result leaves any lock already taken held until that transaction
    // ends. The interpolated key is sent as a parameter because SqlQuery takes a
    // FormattableString.
    private async Task<bool> TryLocks(params string[] keys)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // A client disconnect cancels the query or the delay with an exception instead of
        // returning false.
        var ct = HttpContext.RequestAborted;
        foreach (var key in keys)
        {
            while (!await Db.Database.SqlQuery<bool>($"SELECT pg_try_advisory_xact_lock(hashtext({key})) AS \"Value\"").SingleAsync(ct))
            {
                if (clock.Elapsed >= TimeSpan.FromSeconds(2)) return false;
                await Task.Delay(50, ct);
            }
        }

        return true;
    }

    // Reports a lock timeout as 409 with a one-second Retry-After, inviting a retry with the same
    // data.
    private IActionResult Busy()
    {
        Response.Headers.RetryAfter = "1";
        return Conflict(new
        {
            error = "expense_busy",
            message = "المصروفات مشغولة بعملية أخرى؛ أعد المحاولة بنفس البيانات بعد لحظة."
        });
    }

    [HttpPut("{id:guid}/approve")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> Approve(Guid id, [FromBody] TenantExpenseApprovalDto dto)
    {
        var tx = await Db.Database.BeginTransactionAsync();
        try
        {
            if (!await TryLocks($"commerce:{GymId}", $"expenses:{GymId}")) return Busy();
            var x = await Query(null, null).SingleOrDefaultAsync(y => y.Id == id);
            if (x == null) return NotFound();
            var userId = CurrentUser.GetUserId();
            if (!userId.HasValue) return Unauthorized();
            // Blank notes become null, so the replay comparison and the rejection check treat them
            // alike.
            var note = string.IsNullOrWhiteSpace(dto.Note) ? null : dto.Note.Trim();
            if (x.ApprovalStatus != (int)MoneyApprovalStatus.PendingOwner)
                // A replay is a success only when the caller repeats the exact same decision. Different notes,
                // approve-vs-reject flips, or overrides must be reviewed instead of masquerading as a 200.
                return x.ApprovalStatus == dto.Status && x.ApprovedById == userId && x.ApprovalNote == note
                    ? await Detail(id)
                    : Conflict(new { message = "تم اتخاذ قرار بشأن هذا المصروف؛ حدّث السجل لمراجعة القرار." });

            // The caller counts as an author if they created the expense or have an expense.update
            // entry for it; this applies only to approval, so anyone may reject their own expense.
            var own = (x.CreatedById == userId || await Db.AuditLogs.AnyAsync(a => a.Action == "expense.update" && a.TargetId == id && a.ActorUserId == userId)) && dto.Status == (int)MoneyApprovalStatus.Approved;
            var owner = User.IsInRole("SuperAdmin") || User.IsInRole("GymOwner");
            // Only SuperAdmin and GymOwner may set the override flag.
            if (dto.OwnExpenseOverride && !owner) return Forbid();
            // An author's approval needs the owner role, the override flag and a note of at least
            // five characters; an owner with the note "ok" still gets 409.
            if (own && (!owner || !dto.OwnExpenseOverride || (note?.Length ?? 0) < 5))
                return Conflict(new { error = "independent_approval_required", message = "مصروفك يحتاج معتمدًا آخر. يحق للمالك اعتماد استثناء صريح مع سبب من 5 أحرف على الأقل." });
            // A rejection must give a reason.
            if (dto.Status == (int)MoneyApprovalStatus.Rejected && note == null) return BadRequest(new { message = "اكتب سبب رفض المصروف." });

            // ApprovedById and ApprovedAt record whoever decided, for rejections too.
            x.ApprovalStatus = dto.Status;
            x.ApprovalNote = note;
            x.ApprovedAt = DateTime.UtcNow;
            x.ApprovedById = userId;
            x.UpdatedAt = DateTime.UtcNow;
            await Db.SaveChangesAsync();
            // Override logs own, which is true only when an author approved through the owner
            // exception, since every other own case returned above.
            await _audit.Log("expense.approve", "expense", id,
                null, new { dto.Status, Note = note, Override = own }, GymId);
            await tx.CommitAsync();
            return await Detail(id);
        }
        finally { await tx.DisposeAsync(); }
    }

    [HttpDelete("{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> Delete(Guid id)
    {
        // Money records must not disappear without a trail; soft-delete only.
        var tx = await Db.Database.BeginTransactionAsync();
        try
        {
            // Uses the same locks as Update and Approve, so a delete waits for an edit or decision
            // in progress.
            if (!await TryLocks($"commerce:{GymId}", $"expenses:{GymId}")) return Busy();
            var x = await Query(null, null).SingleOrDefaultAsync(y => y.Id == id);
            if (x == null) return NotFound();
            // Any status can be voided, approved ones included; Query then hides the row, while
            // Create's unfiltered lookup still finds it.
            x.IsDeleted = true;
            x.DeletedAt = DateTime.UtcNow;
            x.UpdatedAt = DateTime.UtcNow;
            await Db.SaveChangesAsync();
            // Only the before-state is logged.
            await _audit.Log("expense.delete", "expense", id, new { x.Amount, x.ApprovalStatus }, null, GymId);
            await tx.CommitAsync();
            return NoContent();
        }
        finally { await tx.DisposeAsync(); }
    }

    [HttpGet("categories")]
    public async Task<IActionResult> Categories()
    {
        // Returns undeleted categories as stored, inactive ones included, sorted by name.
        var rows = await Db.TenantExpenseCategories
            .Where(x => x.GymId == GymId && !x.IsDeleted)
            .OrderBy(x => x.Name)
            .ToListAsync();
        return Ok(rows);
    }

    [HttpPost("categories")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> CategoryCreate(TenantExpenseCategoryDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
        {
            return BadRequest(new { message = "اسم التصنيف مطلوب" });
        }

        // The name is trimmed, but no uniqueness check is made, so two categories may share a
        // name.
        var x = new TenantExpenseCategory { GymId = GymId, Name = dto.Name.Trim(), Description = dto.Description, Color = dto.Color };
        Db.TenantExpenseCategories.Add(x);
        await Db.SaveChangesAsync();
        return Ok(x);
    }

    [HttpPut("categories/{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> CategoryUpdate(Guid id, TenantExpenseCategoryDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
        {
            return BadRequest(new { message = "اسم التصنيف مطلوب" });
        }

        // Scoped to this gym and undeleted rows, so another gym's id gets 404.
        var x = await Db.TenantExpenseCategories.SingleOrDefaultAsync(y => y.Id == id && y.GymId == GymId && !y.IsDeleted);
        if (x == null)
        {
            return NotFound();
        }

        // IsActive is left unchanged by an update.
        x.Name = dto.Name.Trim();
        x.Description = dto.Description;
        x.Color = dto.Color;
        x.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        return Ok(x);
    }

    [HttpDelete("categories/{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> CategoryDelete(Guid id)
    {
        var x = await Db.TenantExpenseCategories.SingleOrDefaultAsync(y => y.Id == id && y.GymId == GymId && !y.IsDeleted);
        if (x == null)
        {
            return NotFound();
        }

        // Clearing IsActive makes ValidCategory refuse the category; expenses that already point
        // to it keep their CategoryId.
        x.IsDeleted = true;
        x.IsActive = false;
        x.DeletedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        return NoContent();
    }
}
