/*
 * Exposes the HTTP endpoints used by offline desktop installations, delegating licensing to
 * OfflineLicensingService and data sync to OfflineReplication. Every endpoint except activate
 * reads the X-License-Token header, and most pass it to Authenticate to resolve the installation
 * whose GymId and Id scope all further work. Service rejections arrive as OfflineRequestException
 * and become a JSON body carrying error and code with the exception's status. Push and
 * reconciliation approval also verify the signed lease against the installation's machine
 * fingerprint before touching data.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Filters;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CloudServer.Desktop;

/// <summary>
/// All routes share the cloud-api/offline prefix.
/// </summary>
[ApiController, Route("cloud-api/offline"), SwaggerGroup("device")]
public sealed class OfflineDeviceController(
    OfflineLicensingService licenses, OfflineReplication replica) : ControllerBase
{
    readonly OfflineLicensingService _licenses = licenses;
    readonly OfflineReplication _replica = replica;

    /// <summary>
    /// Activation takes no license header because the client has no token yet, and it is throttled
    /// by the "login" rate-limit policy.
    /// </summary>
    [HttpPost("activate"), EnableRateLimiting("login")]
    public Task<IActionResult> Activate(OfflineActivationRequest request, CancellationToken ct)
        => Run(() => _licenses.Activate(request, ct));

    /// <summary>
    /// The token in the header must equal the token in the body. On a mismatch the request gets 401
    /// and the service is never called.
    /// </summary>
    [HttpPost("renew"), EnableRateLimiting("login")]
    public Task<IActionResult> Renew(OfflineRenewRequest request, CancellationToken ct)
        => Request.Headers["X-License-Token"].ToString() == request.LicenseToken
            ? Run(() => _licenses.Renew(request, ct)) : Task.FromResult<IActionResult>(Unauthorized());

    /// <summary>
    /// Uses the same header-to-body token check as Renew before handing the request to Transfer.
    /// </summary>
    [HttpPost("transfer"), EnableRateLimiting("login")]
    public Task<IActionResult> Transfer(OfflineTransferRequest request, CancellationToken ct)
        => Request.Headers["X-License-Token"].ToString() == request.LicenseToken
            ? Run(() => _licenses.Transfer(request, ct)) : Task.FromResult<IActionResult>(Unauthorized());

    [HttpPost("staff")]
    public async Task<IActionResult> Staff(List<OfflineStaffMember> staff, CancellationToken ct)
    {
        try
        {
            // The installation resolved from the token decides which gym the staff list is written
            // to, so a client cannot choose the target gym.
            var i = await _licenses.Authenticate(Request.Headers["X-License-Token"].ToString(), ct);
            // CloudDb is resolved per request here rather than injected into the constructor.
            await OfflineStaff.Apply(HttpContext.RequestServices.GetRequiredService<CloudDb>(), i, staff, ct);
            return Ok(new { count = staff.Count });
        }
        catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
    }

    [HttpGet("snapshot")]
    public async Task<IActionResult> Snapshot(CancellationToken ct)
    {
        try
        {
            var i = await _licenses.Authenticate(Request.Headers["X-License-Token"].ToString(), ct);
            // The snapshot is always scoped to the authenticated installation's gym, never to a
            // gym named by the client.
            var snapshot = await _replica.Snapshot(i.GymId, ct);
            return Ok(snapshot);
        }
        catch (OfflineRequestException e)
        { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
    }

    [HttpPost("row")]
    public async Task<IActionResult> Row(ReplicaRowReference request, CancellationToken ct)
    {
        try
        {
            var i = await _licenses.Authenticate(Request.Headers["X-License-Token"].ToString(), ct);
            return Ok(new
            {
                row = await _replica.ReadRow(i.GymId, request.Table, request.Key, ct)
            });
        }
        catch (OfflineRequestException e)
        { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
    }

    /// <summary>
    /// The since query parameter is a cursor the client passes back so that it receives only
    /// changes after that point. It binds to 0 when omitted.
    /// </summary>
    [HttpGet("changes")]
    public async Task<IActionResult> Changes([FromQuery] long since, CancellationToken ct)
    {
        try
        {
            var i = await _licenses.Authenticate(Request.Headers["X-License-Token"].ToString(), ct);
            return Ok(await _replica.Changes(i.GymId, since, ct));
        }
        catch (OfflineRequestException e)
        { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
    }

    /// <summary>
    /// Caps the request body at 8 MiB (8 × 1024 × 1024 bytes) because a single call can request
    /// many rows.
    /// </summary>
    [HttpPost("rows"), RequestSizeLimit(8388608L)]
    public async Task<IActionResult> Rows(List<ReplicaRowReference> request, CancellationToken ct)
    {
        try
        {
            var i = await _licenses.Authenticate(Request.Headers["X-License-Token"].ToString(), ct);
            return Ok(await _replica.ReadRows(i.GymId, request, ct));
        }
        catch (OfflineRequestException e)
        { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
    }

    /// <summary>
    /// Caps the request body at 32 MiB for uploaded batches.
    /// </summary>
    [HttpPost("push"), RequestSizeLimit(33554432L)]
    public async Task<IActionResult> Push(ReplicaBatch batch, CancellationToken ct)
    {
        try
        {
            var token = Request.Headers["X-License-Token"].ToString();
            var i = await _licenses.Authenticate(token, ct);
            // Checks the lease in the token against the signer's public key, the installation's
            // fingerprint hash and the current UTC time. Its return value is not used here.
            OfflineLeasePolicy.Verify(token, HttpContext.RequestServices.GetRequiredService<LicenseSigner>().PublicKeyPem,
                i.MachineFingerprintHash, DateTime.UtcNow);
            // Only TenantPayments rows that have Data and no BeforeHash get their receipt number
            // checked. Other tables and rows that carry a BeforeHash skip this check.
            foreach (var row in batch.Rows.Where(r => r.Table == "TenantPayments" && r.Data is not null && r.BeforeHash is null))
            {
                var receipt = row.Data!.Value.GetProperty("ReceiptNumber").GetInt64();
                var db = HttpContext.RequestServices.GetRequiredService<CloudDb>();
                // Authorises a receipt only when it lies inside an inclusive range reserved for
                // this installation. For example, with a reservation of 1000–1999, receipt 1500
                // passes and 2000 fails.
                var authorised = await db.Database.SqlQueryRaw<OfflineLicensingService.ReceiptRange>(
                    "SELECT \"Start\",\"End\" FROM cloud.\"DesktopReceiptReservations\" WHERE \"InstallationId\"={0} AND \"Start\"<={1} AND \"End\">={1}",
                    i.Id, receipt).AnyAsync(ct);
                // A single bad receipt rejects the whole batch with 403 before Apply runs, so none
                // of the batch is written.
                if (!authorised) throw new OfflineRequestException(403,
                    "Receipt number is outside the installation reservation", "offline_request_rejected");
            }
            // The key passed to Apply combines the installation id and the batch id, for example
            // "7:42".
            await _replica.Apply(i.GymId, i.Id, batch, $"{i.Id}:{batch.Id}", ct, null, false, true);
            // appliedThrough echoes the batch id so the client knows how far the server has
            // applied its batches.
            return Ok(new { appliedThrough = batch.Id });
        }
        catch (ReplicaConflictException e) { return Conflict(new { error = e.Message, conflict = e.Conflict }); }
        catch (PostgresException p) when (p.SqlState == PostgresErrorCodes.LockNotAvailable)
        { return StatusCode(503, new { error = "عملية حفظ تعمل الآن. ستُعاد المزامنة دون تغيير الدفعة.", code = "replica_busy" }); }
        catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
    }

    /// <summary>
    /// Reconciliation constraint failures (unique, foreign key, check, numeric range) are all
    /// reported as a 409 with code reconciliation_rejected instead of a server error.
    /// </summary>
    [HttpPost("reconciliation/preview"), RequestSizeLimit(33554432L)]
    public async Task<IActionResult> ReconciliationPreview(ReconciliationSource source, CancellationToken ct)
    {
        try
        {
            var installation = await _licenses.Authenticate(Request.Headers["X-License-Token"].ToString(), ct);
            return Ok(await HttpContext.RequestServices.GetRequiredService<FinancialReconciliation>()
                .Preview(installation.GymId, installation.Id, source, ct));
        }
        catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
        catch (ReplicaConflictException e) { return Conflict(new { error = e.Message, code = "reconciliation_rejected" }); }
        catch (PostgresException p) when (p.SqlState is PostgresErrorCodes.UniqueViolation or PostgresErrorCodes.ForeignKeyViolation
            or PostgresErrorCodes.CheckViolation or PostgresErrorCodes.NumericValueOutOfRange)
        { return Conflict(new { error = "مرجع مستند أو حجز مكرر، أو قيمة لا تحقق قيود السجلات. راجع المستندات قبل التسوية.", code = "reconciliation_rejected" }); }
    }

    [HttpPost("reconciliation/approve"), RequestSizeLimit(33554432L)]
    public async Task<IActionResult> ReconciliationApprove(ReconciliationApproval approval, CancellationToken ct)
    {
        try
        {
            var token = Request.Headers["X-License-Token"].ToString();
            var i = await _licenses.Authenticate(token, ct);
            // Unlike Push, this call keeps the verified lease, because the lease's OwnerId becomes
            // the approver passed to Approve.
            var lease = OfflineLeasePolicy.Verify(token, HttpContext.RequestServices.GetRequiredService<LicenseSigner>().PublicKeyPem,
                i.MachineFingerprintHash, DateTime.UtcNow);
            var db = HttpContext.RequestServices.GetRequiredService<CloudDb>();
            // The lease owner must be an active user in the same gym and must hold a role named
            // GymOwner. Otherwise the request gets 403.
            var ownerActive = await db.Users.AnyAsync(u => u.Id == lease.OwnerId && u.GymId == i.GymId
                && u.IsActive && db.UserRoles.Any(ur => ur.UserId == u.Id
                    && db.Roles.Any(r => r.Id == ur.RoleId && r.Name == "GymOwner")), ct);
            if (!ownerActive) throw new OfflineRequestException(403, "يلزم مالك صالة فعّال مطابق للترخيص",
                "offline_request_rejected");
            return Ok(await HttpContext.RequestServices.GetRequiredService<FinancialReconciliation>()
                .Approve(i.GymId, i.Id, lease.OwnerId, approval, ct));
        }
        catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message,
            code = e.Status == StatusCodes.Status409Conflict && e.Code != "reconciliation_identity_mismatch"
                ? "reconciliation_rejected" : e.Code }); }
        catch (ReplicaConflictException e) { return Conflict(new { error = e.Message, code = "reconciliation_rejected" }); }
        catch (PostgresException p) when (p.SqlState is PostgresErrorCodes.UniqueViolation or PostgresErrorCodes.ForeignKeyViolation
            or PostgresErrorCodes.CheckViolation or PostgresErrorCodes.NumericValueOutOfRange)
        { return Conflict(new { error = "مرجع مستند أو حجز مكرر، أو قيمة لا تحقق قيود السجلات. لم تُنفذ التسوية.", code = "reconciliation_rejected" }); }
    }

    /// <summary>
    /// The after query parameter works as a cursor that selects decisions recorded after that point
    /// for this installation.
    /// </summary>
    [HttpGet("reconciliation/decisions")]
    public async Task<IActionResult> ReconciliationDecisions([FromQuery] long after, CancellationToken ct)
    {
        try
        {
            var installation = await _licenses.Authenticate(Request.Headers["X-License-Token"].ToString(), ct);
            return Ok(await HttpContext.RequestServices.GetRequiredService<FinancialReconciliation>()
                .Decisions(installation.GymId, installation.Id, after, ct));
        }
        catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
    }

    /// <summary>One helper turns service rejection into a terse HTTP error result.</summary>
    private async Task<IActionResult> Run(Func<Task<OfflineActivationResult>> call)
    {
        // Activate, Renew and Transfer share this wrapper, which returns the activation result as
        // 200 or maps the service rejection to its status and code.
        try { return Ok(await call()); }
        catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
    }
}
