/*
 * Imports a batch of 1 to 500 gym members in two steps: a preview that validates every row and
 * returns a SHA-256 fingerprint, and a commit that must send back the same rows, branch and
 * fingerprint. Both steps clean rows the same way and run the same check, which rejects the whole
 * batch on request-level problems and otherwise attaches per-row errors. Commit takes PostgreSQL
 * advisory locks scoped to its transaction, re-runs the check while holding them, inserts the
 * members, and stores a receipt keyed by gym and batch id. Repeating the same batch then returns
 * the earlier member ids instead of importing twice.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Services;
using CloudServer.Models.Entities;

namespace CloudServer.Controllers;

/// <summary>بوابة المسؤول التي تعاين وتنفّذ دفعة استيراد أعضاء الصالة مرة واحدة لكل دفعة.</summary>
[ApiController]
[Route("cloud-api/tenant/member-import")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public sealed class TenantMemberImportController : TenantBaseController
{
	private readonly IAuditService _audit;
	public TenantMemberImportController(CloudDb db, IAuditService audit) : base(db)
	{
		_audit = audit;
	}

	/// <summary>
	/// Used as a method group both for cleaning incoming rows and for normalizing stored numbers,
	/// so both sides are compared in the same form.
	/// </summary>
	internal static string Phone(string value)
	{
		return PhoneNumbers.Normalize(value);
	}

	/// <summary>صف من ملف الأعضاء الخارجي كما ورد في الطلب.</summary>
	public record Row(string FullName, string PhoneNumber, string? Email, string? Gender, string? BirthDate, string? Notes);
	/// <summary>طلب معاينة أو تنفيذ استيراد عضو خارجي مع الفرع والدفعة القابلة للتكرار.</summary>
	public record ImportRequest(Guid BatchId, Guid? BranchId, List<Row> Rows, string? PreviewHash = null);
	/// <summary>نتيجة معاينة صف العضو بعد التحقق من صحته وتكراره.</summary>
	public record CheckedRow(int RowNumber, Row Data, string[] Errors);
	/// <summary>
	/// Commit calls this again before hashing, so preview and commit fingerprint identical cleaned
	/// rows. Email is lowercased, which makes duplicates that differ only in case compare equal.
	/// </summary>
	private static Row Clean(Row r) => new(r.FullName?.Trim(), Phone(r.PhoneNumber), Blank(r.Email)?.ToLowerInvariant(), Blank(r.Gender), Blank(r.BirthDate), Blank(r.Notes));
	private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
	/// <summary>
	/// A branch bound to the operator wins over the branch in the request. Check rejects the
	/// request when both are set and differ.
	/// </summary>
	private Guid? Branch(ImportRequest r) => Db.OperatorBranch ?? r.BranchId;
	private record ImportReceipt(string Hash, Guid[] MemberIds);
	private string Hash(List<Row> rows, Guid? branch)
	{
		// The gym id and branch are inside the hashed JSON, so the same rows previewed for another
		// gym or branch produce a different fingerprint and fail at commit.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { GymId, branch, rows }))));
	}
	private async Task<(List<CheckedRow> Rows, string? Error)> Check(ImportRequest req)
	{
		if (req.BatchId == Guid.Empty || req.Rows == null || req.Rows.Count < 1 || req.Rows.Count > 500)
			return (new(), "اختر دفعة من 1 إلى 500 عضو ومعرّف عملية صالح");
		if (Db.OperatorBranch.HasValue && req.BranchId.HasValue && req.BranchId != Db.OperatorBranch)
			return (new(), "فرع الاستيراد مختلف عن فرع العمل");
		var branch = Branch(req);
		if (branch.HasValue && !await Db.GymBranches.AnyAsync(b => b.Id == branch && b.GymId == GymId && b.IsActive && !b.IsDeleted))
			return (new(), "اختر فرعًا نشطًا تابعًا للصالة");
		// A missing plan maps to 0, which the capacity test below treats as no limit. A null
		// result means no live gym matched.
		var limit = await Db.Gyms.Where(g => g.Id == GymId && !g.IsDeleted).Select(g => (int?)(g.ActivePlan == null ? 0 : g.ActivePlan.MaxMembers)).SingleOrDefaultAsync();
		if (!limit.HasValue) return (new(), "الصالة غير موجودة");
		// Query filters are bypassed and replaced with an explicit gym and not-deleted condition.
		// This set drives both the capacity count and the existing-phone list.
		var q = Db.TenantMembers.IgnoreQueryFilters().Where(m => m.GymId == GymId && !m.IsDeleted);
		// For example, a limit of 100 with 95 live members rejects a 10-row batch, because 95 + 10
		// = 105 > 100.
		if (limit > 0 && await q.CountAsync() + req.Rows.Count > limit) return (new(), "عدد أعضاء الدفعة يتجاوز حد ترخيص الصالة");
		var existing = await q.Where(m => m.PhoneNumber != null).Select(m => m.PhoneNumber!).ToListAsync();
		// Stored numbers are normalized here so they match the cleaned numbers in the rows.
		var phones = existing.Select(Phone).ToHashSet(StringComparer.Ordinal);
		var seen = new HashSet<string>(StringComparer.Ordinal);
		var checkedRows = new List<CheckedRow>();
		for (int i = 0; i < req.Rows.Count; i++)
		{
			var r = Clean(req.Rows[i]);
			var problems = new List<string>();
			if (string.IsNullOrWhiteSpace(r.FullName) || r.FullName.Length > 200) problems.Add("الاسم مطلوب وبحد أقصى 200 حرف");
			var p = r.PhoneNumber ?? "";
			// After normalization the number must be '+' followed by ASCII digits, 9 to 16
			// characters in total.
			if (!p.StartsWith('+') || p.Length < 9 || p.Length > 16 || !p.Substring(1).All(char.IsAsciiDigit)) problems.Add("هاتف دولي صالح مطلوب؛ مثال 07XXXXXXXXX أو +9647XXXXXXXXX");
			// Runs even for an empty or invalid number, so two rows with an empty phone are also
			// flagged as duplicates.
			if (!seen.Add(p)) problems.Add("رقم الهاتف مكرر داخل الملف");
			if (phones.Contains(p)) problems.Add("رقم الهاتف مسجل بالفعل في الصالة");
			// The parsed address must equal the input exactly, which rejects forms such as a
			// display name in angle brackets that parse successfully but yield a different
			// Address.
			if (r.Email != null && (r.Email.Length > 254 || !System.Net.Mail.MailAddress.TryCreate(r.Email, out var m) || m.Address != r.Email)) problems.Add("البريد الإلكتروني غير صالح");
			if (r.Gender != null && r.Gender is not ("Male" or "Female" or "Other")) problems.Add("الجنس: Male أو Female أو Other");
			if (r.BirthDate != null && (!DateOnly.TryParseExact(r.BirthDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date > DateOnly.FromDateTime(DateTime.UtcNow) || date.Year < 1900)) problems.Add("تاريخ الميلاد مطلوب بصيغة YYYY-MM-DD بين 1900 واليوم");
			if (r.Notes?.Length > 4000) problems.Add("الملاحظات تتجاوز 4000 حرف");
			// Row index 0 is reported as row number 2.
			checkedRows.Add(new(i + 2, r, problems.ToArray()));
		}
		return (checkedRows, null);
	}

	/// <summary>يعاين صفوف العضو الخارجي مع التحقق والفرع ويعيد بصمة مطابقة لملف التنفيذ.</summary>
	[HttpPost("preview"), RequestSizeLimit(4_000_000)]
	public async Task<IActionResult> Preview(ImportRequest request)
	{
		var (rows, err) = await Check(request);
		if (err != null) return BadRequest(new { error = err });
		return Ok(new
		{
			batchId = request.BatchId,
			branchId = Branch(request),
			previewHash = Hash(rows.Select(r => r.Data).ToList(), Branch(request)),
			rows,
			validCount = rows.Count(r => r.Errors.Length == 0),
			invalidCount = rows.Count(r => r.Errors.Length != 0),
			canCommit = rows.All(r => r.Errors.Length == 0)
		});
	}

	/// <summary>ينفّذ الدفعة بقفل خاص بالصالة ويعيد الاستيراد المحفوظ دون تكرار.</summary>
	[HttpPost("commit"), RequestSizeLimit(4_000_000)]
	public async Task<IActionResult> Commit(ImportRequest request)
	{
		// Only the shape of the request is checked here. Full validation runs later, under the
		// lock.
		if (request.BatchId == Guid.Empty || request.Rows == null || request.Rows.Count is < 1 or > 500 || string.IsNullOrEmpty(request.PreviewHash))
			return BadRequest(new { error = "عاين الملف قبل تأكيد الاستيراد" });
		var rows = request.Rows.Select(Clean).ToList();
		var hash = Hash(rows, Branch(request));
		if (!StringComparer.Ordinal.Equals(hash, request.PreviewHash))
			return Conflict(new { error = "تغير الملف أو الفرع بعد المعاينة؛ أعد المعاينة" });

		await using var tx = await Db.Database.BeginTransactionAsync();
		var b = GymId.ToByteArray();
		// The 16 bytes of the gym id are folded into one 64-bit key by XOR-ing their two halves.
		// The lock is released when the transaction ends, so concurrent commits for one gym run
		// one at a time.
		await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", BitConverter.ToInt64(b, 0) ^ BitConverter.ToInt64(b, 8));
		// A second transaction-scoped lock uses the text hash of "branches:" plus the gym id. Any
		// other transaction taking that same key is serialized with this one.
		await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:" + GymId}))");
		var key = $"member-import:{GymId:N}:{request.BatchId:N}";
		var receipt = await Db.SystemSettings.SingleOrDefaultAsync(s => s.Key == key);
		if (receipt != null)
		{
			var old = JsonSerializer.Deserialize<ImportReceipt>(receipt.Value);
			// The same batch id with a different fingerprint is refused, so an id cannot be reused
			// for a different file.
			if (old?.Hash != hash) return Conflict(new { error = "معرّف الدفعة مستخدم لملف مختلف" });
			return Ok(new { batchId = request.BatchId, importedCount = old.MemberIds.Length, memberIds = old.MemberIds, alreadyImported = true });
		}
		// Validation runs again inside the lock because members may have been added since the
		// preview, and the capacity and duplicate results depend on that.
		var (checkedRows, error) = await Check(request);
		if (error != null) return Conflict(new { error });
		if (checkedRows.Any(r => r.Errors.Length != 0)) return Conflict(new { error = "تغيرت بيانات الصالة أو الملف؛ أعد المعاينة", rows = checkedRows });
		var ids = new List<Guid>();
		foreach (var item in checkedRows)
		{
			var r = item.Data;
			// The birth date already passed the yyyy-MM-dd check above, so this exact parse
			// matches it. The parsed date is marked as UTC.
			var m = new TenantGymMember { GymId = GymId, BranchId = Branch(request), FullName = r.FullName, PhoneNumber = r.PhoneNumber, Email = r.Email, Gender = r.Gender, BirthDate = r.BirthDate == null ? null : DateTime.SpecifyKind(DateTime.ParseExact(r.BirthDate, "yyyy-MM-dd", CultureInfo.InvariantCulture), DateTimeKind.Utc), Notes = r.Notes };
			Db.TenantMembers.Add(m);
			// Collects each new member's Id for the receipt and the response.
			ids.Add(m.Id);
		}
		// The receipt is saved in the same SaveChanges call as the members, so either both are
		// stored or neither is.
		Db.SystemSettings.Add(new CloudSystemSetting { Key = key, Value = JsonSerializer.Serialize(new ImportReceipt(hash, ids.ToArray())) });
		await Db.SaveChangesAsync();
		await _audit.Log("member.import", "member-import", request.BatchId, null, new { count = ids.Count, branchId = Branch(request) }, GymId);
		// If the audit call throws, this commit is never reached and disposing the transaction
		// rolls back the members and the receipt.
		await tx.CommitAsync();
		return Ok(new { batchId = request.BatchId, importedCount = ids.Count, memberIds = ids, alreadyImported = false });
	}
}
