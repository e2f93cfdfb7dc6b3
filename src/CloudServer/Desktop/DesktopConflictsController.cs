/*
 * Serves gym-owner endpoints for sync conflicts on a desktop installation: listing them, reviewing
 * one conflict or a whole batch, saving review notes, accepting the platform's copy of a record,
 * previewing and approving reconciliation, and exporting the conflict history as JSON. Every
 * action first returns 404 when DesktopRuntime.Enabled is false. It then reads Gym, which rejects
 * the request unless the caller's gym claim matches the device lease. The work is handed to
 * per-request services or run as SQL on the replica connection or the EF context. Known failures
 * are turned into status codes: OfflineRequestException keeps its own status, and platform
 * connection errors become 503.
 */
using System.Security.Claims;
using System.Text.Json;
using CloudServer.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CloudServer.Desktop;

[ApiController, Route("cloud-api/desktop/conflicts"), Authorize(Roles = "GymOwner")]
public sealed class DesktopConflictsController : ControllerBase
{
    /// <summary>
    /// _replica supplies the raw Npgsql connection used for the conflict list and the advisory
    /// lock, while _db is the EF context that only Export uses.
    /// </summary>
    private readonly CloudDb _db; private readonly IConfiguration _cfg; private readonly OfflineReplication _replica;
    public DesktopConflictsController(CloudDb db, IConfiguration cfg, OfflineReplication replica) { _db=db; _cfg=cfg; _replica=replica; }
    /// <summary>
    /// These services are resolved from RequestServices on every access rather than injected, and
    /// GetRequiredService throws if a type is not registered.
    /// </summary>
    private DesktopState state => HttpContext.RequestServices.GetRequiredService<DesktopState>();
    private DesktopConflictReview review => HttpContext.RequestServices.GetRequiredService<DesktopConflictReview>();
    private DesktopSyncService sync => HttpContext.RequestServices.GetRequiredService<DesktopSyncService>();
    private DesktopBatchReview batchReview => HttpContext.RequestServices.GetRequiredService<DesktopBatchReview>();

    [HttpPost("reconciliation/preview")]
    public async Task<IActionResult> PreviewReconciliation(CancellationToken ct)
    {
        if (!DesktopRuntime.Enabled(_cfg)) return NotFound();
        // Timeouts raised by an OperationCanceledException while the client's own token is not
        // cancelled become 503. A real client cancellation passes through uncaught.
        try {
            // Gym is read only for its check, so a gym/lease mismatch produces 403 before any
            // reconciliation work starts.
            _ = Gym;
            var plan = await HttpContext.RequestServices.GetRequiredService<DesktopReconciliation>().Preview(ct);
            return Ok(plan);
        } catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
        catch (HttpRequestException) { return StatusCode(503, new { error = "تعذر الاتصال لقراءة خطة التسوية. جميع العمليات محفوظة." }); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return StatusCode(503, new { error = "انتهت مهلة خطة التسوية. أعد المحاولة؛ جميع العمليات محفوظة." }); }
    }

    [HttpPost("reconciliation/approve")]
    public async Task<IActionResult> ApproveReconciliation(DesktopReconciliationRequest request, CancellationToken ct)
    {
        if (!DesktopRuntime.Enabled(_cfg)) return NotFound();
        // The actor id comes from the NameIdentifier claim, falling back to "sub". A missing or
        // non-GUID value returns 401 before Gym is checked.
        var user = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
        if (!Guid.TryParse(user, out var actor)) return Unauthorized();
        try {
            _ = Gym; await HttpContext.RequestServices.GetRequiredService<DesktopReconciliation>().Approve(actor, request, ct);
            // Status is read after Approve returns, so recoveryRequired reflects the mode the
            // approval left behind.
            return Ok(new { approved = true, recoveryRequired = state.Status(DateTime.UtcNow).Mode == "recovery-required" });
        } catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
        catch (HttpRequestException) { return StatusCode(503, new { error = "تعذر تأكيد استكمال التسوية. شغّل المزامنة لاستكمال القرار المحفوظ؛ لا تُنشئ قرارًا بديلًا." }); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return StatusCode(503, new { error = "انتهت مهلة الاتصال أثناء التسوية. شغّل المزامنة لاستكمال القرار المحفوظ؛ لا تُنشئ قرارًا بديلًا." }); }
    }

    /// <summary>
    /// Gym succeeds only when the gym_id claim parses as a Guid, Lease returns a non-null lease and
    /// its GymId is equal. For example, claim A with lease B, or any claim with no lease, throws
    /// 403 with code offline_request_rejected.
    /// </summary>
    private Guid Gym => Guid.TryParse(User.FindFirstValue("gym_id"), out var id) && state.Lease(DateTime.UtcNow) is { GymId: var lease } && lease == id ? id : throw new OfflineRequestException(403, "حساب الصالة لا يطابق ترخيص الجهاز", "offline_request_rejected");

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        if (!DesktopRuntime.Enabled(_cfg)) return NotFound();
        // Only OfflineRequestException is mapped here, so database errors from the query propagate
        // to the pipeline.
        try {
        var gym = Gym;
        // The query returns at most 100 unresolved conflicts for this gym, lowest Id first. Detail
        // is cast to text so it can be parsed back into JSON below.
        const string q = "SELECT \"Id\",\"BatchId\",\"CreatedAt\",\"Detail\"::text FROM cloud.\"DesktopConflicts\" WHERE \"GymId\"=@gym AND \"ResolvedAt\" IS NULL ORDER BY \"Id\" LIMIT 100";
        var db = await _replica.Connection(ct);
        await using var cmd = new NpgsqlCommand(q, db);
        cmd.Parameters.AddWithValue("gym", gym);
        // Each row's Detail is parsed and cloned, so the returned element does not depend on the
        // JsonDocument it came from.
        var result = new List<object>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(new { id=r.GetInt64(0), batchId=r.GetGuid(1), createdAt=r.GetDateTime(2), detail=JsonDocument.Parse(r.GetString(3)).RootElement.Clone() });
        return Ok(result);
        } catch(OfflineRequestException e) { return StatusCode(e.Status, new{error=e.Message}); }
    }

    [HttpGet("{id:long}/batch-review")]
    public async Task<IActionResult> BatchReview(long id, CancellationToken ct)
    {
        if (!DesktopRuntime.Enabled(_cfg)) return NotFound();
        try {
            // sync.CloudRows is passed as the source of platform rows. If the platform cannot be
            // read, the result is 503 rather than a partial review.
            var review = await batchReview.Preview(Gym, id, sync.CloudRows, ct);
            return Ok(review);
        } catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message }); }
        catch (HttpRequestException) { return StatusCode(503, new { error = "تعذر قراءة الدفعة كاملة من المنصة. أعد المحاولة عند توفر الاتصال." }); }
    }

    [HttpPost("{id:long}/review-notes")]
    public async Task<IActionResult> SaveReviewNote(long id, DesktopReviewNote note, CancellationToken ct)
    {
        if (!DesktopRuntime.Enabled(_cfg)) return NotFound();
        var user = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
        if (!Guid.TryParse(user, out var actor)) return Unauthorized();
        try {
            // Save returns an operation id but never resolves the batch, which is why the response
            // reports approved as false.
            var operationId = await batchReview.Save(Gym, actor, id, note, sync.CloudRows, ct);
            return Ok(new { operationId, approved = false, message = "حُفظت نتيجة المقارنة وسجلها. تبقى الدفعة معلقة حتى تنفيذ تسوية مالية معتمدة." });
        } catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message }); }
        catch (HttpRequestException) { return StatusCode(503, new { error = "تعذر التحقق من نسخة المنصة. لم تُحفظ نتيجة جديدة." }); }
    }

    [HttpGet("{id:long}/review")]
    public async Task<IActionResult> Review(long id, CancellationToken ct)
    {
        if (!DesktopRuntime.Enabled(_cfg)) return NotFound();
        try {
            var preview = await review.Preview(Gym, id, ct);
            // Only previews that carry a local row are compared with the platform. A null platform
            // row means the record is gone there, so accepting is disabled and Reason is replaced.
            // Otherwise CanAcceptPlatform keeps the preview's own value.
            if (preview.Local != null) {
                var platform = await sync.CloudRow(new ReplicaRowReference(preview.Local.Table, preview.Local.Key), ct);
                preview = preview with { Platform = platform, CanAcceptPlatform = preview.CanAcceptPlatform && platform is not null, Reason = platform is null ? "السجل لم يعد موجودًا على المنصة. يحتاج الحذف إلى مراجعة مستقلة." : preview.Reason };
            }
            return Ok(preview);
        } catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message }); }
        catch (HttpRequestException) { return StatusCode(503, new { error = "تعذر الاتصال بالمنصة لقراءة النسخة الحالية. البيانات المحلية محفوظة." }); }
    }

    [HttpPost("{id:long}/accept-platform")]
    public async Task<IActionResult> AcceptPlatform(long id, DesktopConflictDecision decision, CancellationToken ct)
    {
        if (!DesktopRuntime.Enabled(_cfg)) return NotFound();
        // This local shadows the state property. Writes are allowed when the device can write, or
        // in recovery-required mode; any other mode returns 423 with the state's reason.
        var state = HttpContext.RequestServices.GetRequiredService<DesktopState>().Status(DateTime.UtcNow);
        if (!state.CanWrite && state.Mode != "recovery-required") return StatusCode(423, new { error = state.Reason });
        // SqlState 55P03 is PostgreSQL's lock_not_available, raised when a row lock needed by the
        // decision is held elsewhere. It becomes 409 and nothing is applied.
        try
        {
        // The null-forgiving Lease is reached only after Gym has already required a non-null lease
        // matching the gym.
        var gym = Gym; var lease = HttpContext.RequestServices.GetRequiredService<DesktopState>().Lease(DateTime.UtcNow)!; var raw = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
        if (!Guid.TryParse(raw, out var actor)) return Unauthorized();
        var db = await _replica.Connection(ct);
        // A session-level advisory lock is taken on a key hashed from 'desktop-sync-run'. The try
        // variant returns false at once if another session holds that key, giving 409 instead of
        // waiting.
        await using var guardCmd = new NpgsqlCommand("SELECT pg_try_advisory_lock(hashtextextended('desktop-sync-run',0))", db);
        if (await guardCmd.ExecuteScalarAsync(ct) is not true) return Conflict(new{error="المزامنة تعمل الآن. انتظر اكتمالها ثم أعد المراجعة."});
        try {
            // The preview is read again under the lock, so the decision rests on state that the
            // sync run sharing this lock cannot change at the same time.
            var preview = await review.Preview(gym, id, ct);
            if (!preview.CanAcceptPlatform) throw new OfflineRequestException(409, preview.Reason, "offline_request_rejected");
            var recordedCloudRow = await sync.CloudRow(new ReplicaRowReference(preview.Local!.Table, preview.Local.Key), ct);
            // This is an optimistic check: the platform hash the client saw must equal the current
            // row's hash. If the row has changed or vanished since the review was opened, the
            // request is rejected and the client must reload.
            if (recordedCloudRow == null || recordedCloudRow.Hash != decision.PlatformHash) throw new OfflineRequestException(409, "تغير سجل المنصة منذ فتح المقارنة. أعد تحميل المراجعة.", "offline_request_rejected");
            // Only the decision is recorded here. The platform data arrives on the next sync pull,
            // hence pullRequired in the response.
            await review.AcceptPlatform(gym, lease.InstallationId, actor, id, decision, ct);
            return Ok(new { applied = true, pullRequired = true, message = "حُفظ قرار المراجعة. شغّل المزامنة لاستقبال بيانات المنصة؛ يبقى التعديل السابق في ملف المراجعة." });
        } finally { await using var unlock = new NpgsqlCommand("SELECT pg_advisory_unlock(hashtextextended('desktop-sync-run',0))", db); await unlock.ExecuteNonQueryAsync(CancellationToken.None); }
        }
        catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message }); }
        catch (PostgresException e) when (e.SqlState == "55P03") { return Conflict(new { error = "عملية حفظ تعمل على السجل. أعد فتح المراجعة بعد اكتمالها؛ لم يُعتمد قرار." }); }
        catch (HttpRequestException) { return StatusCode(503, new { error = "تعذر الاتصال بالمنصة للتحقق من المقارنة. لم يُعتمد القرار." }); }
    }

    /// <summary>
    /// These row shapes are what SqlQueryRaw maps into, so their property names must match the
    /// column names and aliases in the export queries. JSON columns arrive as text strings.
    /// </summary>
    public sealed class ConflictExport { public long Id {get;set;} public Guid BatchId {get;set;} public DateTime CreatedAt {get;set;} public DateTime? ResolvedAt {get;set;} public string Detail {get;set;} = ""; }
    public sealed class ReviewExport { public Guid Id {get;set;} public long ConflictId {get;set;} public Guid ActorId {get;set;} public DateTime CreatedAt {get;set;} public string Revision {get;set;} = ""; public string Note {get;set;} = ""; public string Snapshot {get;set;} = ""; }
    public sealed class DecisionExport { public Guid Id {get;set;} public Guid InstallationId {get;set;} public long Cursor {get;set;} public DateTime CreatedAt {get;set;} public string Decision {get;set;} = ""; }
    [HttpGet("export")]
    public async Task<IActionResult> Export(CancellationToken ct)
    {
        if (!DesktopRuntime.Enabled(_cfg)) return NotFound();
        try {
            // The {0} placeholders become SQL parameters, and Gym is re-evaluated for each query,
            // so each read repeats the claim and lease check.
            var rows = await _db.Database.SqlQueryRaw<ConflictExport>("SELECT \"Id\",\"BatchId\",\"CreatedAt\",\"ResolvedAt\",\"Detail\"::text AS \"Detail\" FROM cloud.\"DesktopConflicts\" WHERE \"GymId\"={0} ORDER BY \"Id\"", Gym).ToListAsync(ct);
            var reviews = await _db.Database.SqlQueryRaw<ReviewExport>("SELECT \"Id\",\"ConflictId\",\"ActorId\",\"Revision\",\"Note\",\"Snapshot\"::text AS \"Snapshot\",\"CreatedAt\" FROM cloud.\"DesktopConflictReviews\" WHERE \"GymId\"={0} ORDER BY \"CreatedAt\",\"Id\"", Gym).ToListAsync(ct);
            var decisions = await _db.Database.SqlQueryRaw<DecisionExport>("SELECT \"Id\",\"InstallationId\",\"Cursor\",\"CreatedAt\",\"Decision\"::text AS \"Decision\" FROM cloud.\"DesktopReconciliationDecisions\" WHERE \"GymId\"={0} ORDER BY \"CreatedAt\",\"Id\"", Gym).ToListAsync(ct);
            // The three result lists and a timestamp are serialized straight to UTF-8 bytes and
            // returned as a downloadable application/json file.
            var payload = JsonSerializer.SerializeToUtf8Bytes(new { format="valvovio-conflict-review-v4", exportedAt=DateTime.UtcNow, conflicts=rows, reconciliationDecisions=reviews, unresolvedDecisions=decisions });
            return File(payload, "application/json", "valvoVio-conflict-review.json");
        } catch (OfflineRequestException e) { return StatusCode(e.Status, new{error=e.Message}); }
    }
}
