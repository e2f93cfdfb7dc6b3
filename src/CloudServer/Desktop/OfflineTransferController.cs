/*
 * Serves the HTTP endpoints that a licensed desktop installation uses to move replica data in
 * chunks: snapshot capture, change windows, push manifests, chunk download and upload, finalize
 * and release. Every endpoint delegates to Run. Run authenticates the X-License-Token header,
 * passes the resulting gym id and installation id to a ReplicaTransfers call, and turns known
 * exceptions into HTTP responses. A push is spread over separate requests that share one transfer
 * id: prepare, one upload per chunk, then finalize.
 */
using Microsoft.AspNetCore.Mvc;
using CloudServer.Filters;

namespace CloudServer.Desktop;

[ApiController]
[Route("cloud-api/offline/transfers")]
[SwaggerGroup("device")]
public sealed class OfflineTransferController(
    OfflineLicensingService licenses,
    ReplicaTransfers transfers) : ControllerBase
{
    /// <summary>
    /// Authentication runs inside the try, so an OfflineRequestException it throws gets the same
    /// status response as one thrown by the action. Exceptions not matched below are not caught
    /// here.
    /// </summary>
    private async Task<IActionResult> Run(
        Func<Guid, Guid, Task<object>> action,
        CancellationToken ct)
    {
        try
        {
            var installation = await licenses.Authenticate(
                Request.Headers["X-License-Token"].ToString(), ct);
            return Ok(await action(installation.GymId, installation.Id));
        }
        catch (OfflineRequestException ex)
        {
            return StatusCode(ex.Status, new { message = ex.Message, code = ex.Code });
        }
        catch (ReplicaConflictException ex)
        {
            return Conflict(new { message = ex.Message, ex.Conflict });
        }
        catch (System.Text.Json.JsonException)
        {
            return BadRequest(new { message = "محتوى جزء النقل غير صحيح" });
        }
        catch (Npgsql.PostgresException ex) when (ex.SqlState == "55P03")
        {
            return StatusCode(503, new
            {
                message = "الحفظ مشغول؛ النقل محفوظ للاستئناف",
                code = "replica_busy"
            });
        }
        catch (Npgsql.PostgresException ex) when (
            ex.SqlState is "23505" or "23503" or "23514" or "22003")
        {
            return Conflict(new
            {
                message = "لم تحقق المعاملة قيود السجلات. الأجزاء محفوظة ولم تُطبق بيانات جزئية."
            });
        }
    }

    [HttpPost("snapshot/{id:guid}")]
    public Task<IActionResult> Snapshot(Guid id, CancellationToken ct) =>
        Run(async (gym, installationId) =>
            await transfers.CaptureSnapshot(gym, installationId, id, ct), ct);

    [HttpGet("changes")]
    public Task<IActionResult> Changes([FromQuery] long since, CancellationToken ct) =>
        Run(async (gym, installationId) =>
            await transfers.ChangesWindow(gym, installationId, since, ct), ct);

    [HttpPost("prepare")]
    [RequestSizeLimit(2 * 1024 * 1024)]
    public Task<IActionResult> Prepare(
        ReplicaTransferManifest manifest, CancellationToken ct) =>
        Run(async (gym, installationId) =>
        {
            // Only manifests of kind "push" get past this check; any other kind gets 400 before
            // ReplicaTransfers is called.
            if (manifest.Kind != "push")
            {
                throw new OfflineRequestException(400,
                    "غرض النقل غير مدعوم للرفع", "offline_request_rejected");
            }
            return await transfers.Prepare(gym, installationId, manifest, ct);
        }, ct);

    [HttpGet("{id:guid}")]
    public Task<IActionResult> State(Guid id, CancellationToken ct) =>
        Run(async (gym, installationId) =>
            await transfers.State(gym, installationId, id, ct)
            ?? throw new OfflineRequestException(404, "نقل غير موجود",
                "offline_request_rejected"),
            ct);

    [HttpGet("{id:guid}/chunks/{index:int}")]
    public Task<IActionResult> Chunk(Guid id, int index, CancellationToken ct) =>
        Run(async (gym, installationId) =>
            await transfers.Chunk(gym, installationId, id, index, ct), ct);

    [HttpPut("{id:guid}/chunks")]
    [RequestSizeLimit(32 * 1024 * 1024)]
    public Task<IActionResult> Store(
        Guid id, ReplicaTransferChunk chunk, CancellationToken ct) =>
        Run(async (gym, installationId) =>
        {
            await transfers.StoreChunk(gym, installationId, id, chunk, ct);
            // The response echoes the stored chunk's index taken from the request body.
            return new { chunk.Index };
        }, ct);

    [HttpPost("{id:guid}/finalize")]
    public Task<IActionResult> Finish(Guid id, CancellationToken ct) =>
        Run(async (gym, installationId) =>
            new { Id = await transfers.FinalizePush(gym, installationId, id, ct, true) }, ct);

    [HttpPost("{id:guid}/release")]
    public Task<IActionResult> Release(Guid id, CancellationToken ct) =>
        Run(async (gym, installationId) =>
        {
            await transfers.ReleaseChanges(gym, installationId, id, ct);
            return new { Released = true };
        }, ct);
}
