/*
 * Stores attachment files on disk under a configured root and binds each kind and id pair to one
 * gym through the DesktopObjectOwners table. OfflineObjects checks identifiers, builds the disk
 * path and the URL that records store, registers the owning gym and hashes stored content. Three
 * controllers share it: tenant staff claim an id, licensed devices download or upload the bytes,
 * and tenant staff read content back with a type chosen from its bytes. Every endpoint calls
 * Register before it touches the file, so an object already owned by another gym is refused with
 * 403 first.
 */
using System.Data;
using CloudServer.Controllers;
using CloudServer.Data;
using CloudServer.Filters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using Npgsql;
using System.Security.Cryptography;

namespace CloudServer.Desktop;
/// <summary>
/// Request body for a claim; Register accepts only the logos or uploads kind with a non-empty id.
/// </summary>
public sealed record ObjectRegistration(string Kind, Guid Id);
public sealed class OfflineObjects
{
    private readonly CloudDb db; private readonly Microsoft.Extensions.Configuration.IConfiguration cfg;
    public OfflineObjects(CloudDb db, Microsoft.Extensions.Configuration.IConfiguration cfg) { this.db = db; this.cfg = cfg; }
    /// <summary>
    /// Read on each use, so a missing OfflineObjects:Root setting fails every path-building call
    /// with 503 rather than failing when the service is constructed.
    /// </summary>
    public string Root => cfg["OfflineObjects:Root"] ?? throw new OfflineRequestException(503, "لم تُعد خدمة مرفقات النسخة المحلية", "offline_request_rejected");
    /// <summary>
    /// This is the URL string that tenant records hold. Any kind other than logos maps to the
    /// uploads form, and Register's reference lookup compares against exactly this string.
    /// </summary>
    public static string Url(string kind, Guid id) => kind == "logos" ? $"/api/branding/logos/{id}" : $"/objects/uploads/{id}";
    public string PathFor(string kind, Guid id)
    {
        // Only the two known kind folders pass, so kind cannot add path segments to Path.Combine;
        // the last segment is formatted from a Guid.
        if (!(kind is "logos" or "uploads") || id == Guid.Empty) throw new OfflineRequestException(400, "Invalid object identifier", "offline_request_rejected");
        return Path.Combine(Root, kind, id.ToString());
    }
    public async Task Register(Guid gym, string kind, Guid id, bool mustReference, CancellationToken ct)
    {
        if (!(kind is "logos" or "uploads") || id == Guid.Empty) throw new OfflineRequestException(400, "Invalid object identifier", "offline_request_rejected");
        // The claiming gym must exist and not be soft-deleted, otherwise the call fails with 403.
        if (!await db.Gyms.AnyAsync(g => g.Id == gym && !g.IsDeleted, ct)) throw new OfflineRequestException(403, "Invalid object gym", "offline_request_rejected");
        // Runs raw Npgsql commands on the connection EF Core already holds, and opens it only when
        // it is not already open.
        var conn = (NpgsqlConnection)db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct);
        Guid? registered;
        await using (var lookup = new NpgsqlCommand("SELECT \"GymId\" FROM cloud.\"DesktopObjectOwners\" WHERE \"Kind\"=@kind AND \"Id\"=@id", conn))
        {
            lookup.Parameters.AddWithValue("kind", kind); lookup.Parameters.AddWithValue("id", id);
            // No owner row yields null; any result that is not a Guid also becomes null.
            registered = await lookup.ExecuteScalarAsync(ct) is Guid found ? found : null;
        }
        // An owner row for another gym stops the call here, while a row for this gym lets it
        // continue.
        if (registered.HasValue && registered.Value != gym)
            throw new OfflineRequestException(403, "المرفق مسجل لصالة أخرى", "offline_request_rejected");
        var url = Url(kind, id);
        // The device and content-read endpoints pass true; the tenant claim endpoint passes false
        // and skips the reference check.
        if (mustReference)
        {
            // Gathers the GymId of every row in five tables whose URL column equals url. Query
            // filters are ignored, so soft-deleted rows and rows of other gyms are counted too.
            var owners = await db.TenantSettings.IgnoreQueryFilters().Where(s => s.LogoUrl == url).Select(s => s.GymId).ToListAsync(ct);
            owners.AddRange(await db.TenantMembers.IgnoreQueryFilters().Where(s => s.PhotoUrl == url).Select(s => s.GymId).ToListAsync(ct));
            owners.AddRange(await db.TenantProducts.IgnoreQueryFilters().Where(s => s.ImageUrl == url).Select(s => s.GymId).ToListAsync(ct));
            owners.AddRange(await db.TenantExpenses.IgnoreQueryFilters().Where(s => s.AttachmentUrl == url).Select(s => s.GymId).ToListAsync(ct));
            owners.AddRange(await db.PaymentRequests.IgnoreQueryFilters().Where(s => s.ProofUrl == url).Select(s => s.GymId).ToListAsync(ct));
            // Example: gyms A and B both reference the URL and no owner row exists, so A is
            // refused; once A owns the row, A passes even though B still references it. The
            // calling gym must always be among the referencing gyms.
            if (!owners.Contains(gym) || (!registered.HasValue && owners.Any(g => g != gym)))
                throw new OfflineRequestException(403, "المرفق لا ينتمي حصريًا إلى سجلات هذه الصالة", "offline_request_rejected");
        }
        // Inserts the owner row when it is absent, then reads back whoever holds it, so a row
        // another gym inserted in the meantime is returned instead of this gym.
        await using var q = new NpgsqlCommand("INSERT INTO cloud.\"DesktopObjectOwners\"(\"Kind\",\"Id\",\"GymId\") VALUES(@kind,@id,@gym) ON CONFLICT DO NOTHING;SELECT \"GymId\" FROM cloud.\"DesktopObjectOwners\" WHERE \"Kind\"=@kind AND \"Id\"=@id", conn);
        q.Parameters.AddWithValue("kind", kind); q.Parameters.AddWithValue("id", id); q.Parameters.AddWithValue("gym", gym);
        // A returned owner other than this gym ends the call with 403.
        if ((Guid)await q.ExecuteScalarAsync(ct)! != gym) throw new OfflineRequestException(403, "المرفق مسجل لصالة أخرى", "offline_request_rejected");
    }
    /// <summary>
    /// Returns the uppercase hex SHA-256 of the stored file, or null when no file exists; callers
    /// use null to tell a missing object from a stored one.
    /// </summary>
    public async Task<string?> Hash(string kind, Guid id, CancellationToken ct)
    {
        var p = PathFor(kind, id);
        if (!File.Exists(p)) return null;
        await using var stream = File.OpenRead(p); return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
    }
}
/// <summary>
/// Lets tenant staff claim an id for their gym without any record referencing it yet.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/object-owners")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public sealed class ObjectOwnersController : TenantBaseController
{
    private readonly OfflineObjects files;
    public ObjectOwnersController(CloudDb db, OfflineObjects files) : base(db) { this.files = files; }
    [HttpPost]
    public async Task<IActionResult> Register(ObjectRegistration request, CancellationToken ct)
    {
        // Each OfflineRequestException becomes its status code with its message and code.
        try { await files.Register(GymId, request.Kind, request.Id, false, ct); return Ok(new { ok = true }); }
        catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
    }
}
/// <summary>
/// Device file transfer, authenticated by a license token header instead of role attributes.
/// </summary>
[ApiController]
[Route("cloud-api/offline/files")]
[SwaggerGroup("device")]
public sealed class OfflineFilesController : ControllerBase
{
    private readonly OfflineLicensingService licenses; private readonly OfflineObjects files;
    public OfflineFilesController(OfflineLicensingService licenses, OfflineObjects files) { this.licenses = licenses; this.files = files; }
    [HttpGet("{kind}/{id:guid}")]
    [HttpHead("{kind}/{id:guid}")]
    public async Task<IActionResult> Get(string kind, Guid id, CancellationToken ct)
    {
        try
        {
            // The installation resolved from X-License-Token supplies the gym that this request
            // acts for.
            var inst = await licenses.Authenticate(Request.Headers["X-License-Token"].ToString(), ct);
            await files.Register(inst.GymId, kind, id, true, ct);
            // The hash both proves the file exists and becomes the ETag, so a HEAD request lets a
            // device compare content without downloading it.
            var hash = await files.Hash(kind, id, ct); if (hash == null) return NotFound();
            Response.Headers.ETag = $"\"{hash}\"";
            return HttpMethods.IsHead(Request.Method) ? Ok() : PhysicalFile(files.PathFor(kind, id), "application/octet-stream");
        }
        catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
    }
    /// <summary>
    /// Uploads are write-once: the first stored body is kept, a repeat with identical bytes returns
    /// ok, and different bytes get 409.
    /// </summary>
    [HttpPut("{kind}/{id:guid}")]
    [RequestSizeLimit(20 * 1024 * 1024)]
    public async Task<IActionResult> Put(string kind, Guid id, CancellationToken ct)
    {
        try
        {
            var inst = await licenses.Authenticate(Request.Headers["X-License-Token"].ToString(), ct);
            await files.Register(inst.GymId, kind, id, true, ct);
            // Logos get a smaller cap than the request limit; a 3 MiB logo gets 413, while a 3 MiB
            // upload passes.
            var max = kind == "logos" ? 2 * 1024 * 1024 : 20 * 1024 * 1024;
            using var body = new MemoryStream();
            var buffer = new byte[81920]; int r;
            while ((r = await Request.Body.ReadAsync(buffer, ct)) > 0)
            {
                // Checked before each write, so the buffer never grows past max; the cap applies
                // to bytes actually read, not to a declared length.
                if (body.Length + r > max) return StatusCode(413);
                await body.WriteAsync(buffer.AsMemory(0, r), ct);
            }
            // Empty bodies are refused, so a zero-byte file is never stored.
            if (body.Length == 0) return BadRequest();
            var bytes = body.ToArray(); var hash = Convert.ToHexString(SHA256.HashData(bytes));
            if (kind == "logos")
            {
                // Logos must start with the fixed bytes in the png check, or meet the jpeg check
                // on the first and last two bytes, or carry the RIFF and WEBP markers at offsets 0
                // and 8.
                bool png = bytes.Length >= 8 && bytes.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10});
                bool jpeg = bytes.Length >= 4 && bytes[0]==0xFF && bytes[1]==0xD8 && bytes[^2]==0xFF && bytes[^1]==0xD9;
                bool webp = bytes.Length >= 12 && System.Text.Encoding.ASCII.GetString(bytes,0,4)=="RIFF" && System.Text.Encoding.ASCII.GetString(bytes,8,4)=="WEBP";
                if (!png && !jpeg && !webp) return BadRequest(new{error="Invalid branding image"});
            }
            // Comparing with any stored copy before writing makes a retried upload of the same
            // bytes succeed without rewriting the file.
            var existing = await files.Hash(kind, id, ct);
            if (existing != null) return existing == hash ? Ok(new { ok = true }) : Conflict(new { error = "المرفق موجود بمحتوى مختلف؛ لا يمكن استبداله" });
            var file = files.PathFor(kind, id); Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writes to a uniquely named sibling first, so the final path never holds a partly
            // written file.
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                await System.IO.File.WriteAllBytesAsync(temp, bytes, ct);
                // Move does not overwrite, so it throws if the final file appeared after the hash
                // check, and the existing file stays; the finally block then deletes the temp
                // file.
                System.IO.File.Move(temp, file);
                // On hosts other than Windows, the stored file is limited to owner read and write.
                if (!OperatingSystem.IsWindows()) System.IO.File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
            return Ok(new { ok = true });
        }
        catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message, code = e.Code }); }
    }
}
/// <summary>
/// Tenant read of stored content, open to more roles than the claim endpoint.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/objects")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public sealed class TenantObjectContentController : TenantBaseController
{
    private readonly OfflineObjects files;
    public TenantObjectContentController(CloudDb db, OfflineObjects files) : base(db) { this.files = files; }
    [HttpGet("{kind}/{id:guid}")]
    public async Task<IActionResult> Read(string kind, Guid id, CancellationToken ct)
    {
        try
        {
            // Passing true requires one of this gym's records to reference the URL, not just an
            // owner row.
            await files.Register(GymId, kind, id, true, ct);
            var url = OfflineObjects.Url(kind, id);
            // For a branch-bound operator, only member photos, expense attachments and the logo
            // setting of this gym are readable, and the member and expense checks skip deleted
            // rows. Product images and payment proofs then return 403.
            if (Db.OperatorBranch.HasValue && !await Db.TenantMembers.AnyAsync(m => m.GymId == GymId && m.PhotoUrl == url && !m.IsDeleted, ct)
                && !await Db.TenantExpenses.AnyAsync(e => e.GymId == GymId && e.AttachmentUrl == url && !e.IsDeleted, ct)
                && !await Db.TenantSettings.AnyAsync(s => s.GymId == GymId && s.LogoUrl == url, ct))
                return Forbid();
            var path = files.PathFor(kind, id); if (!System.IO.File.Exists(path)) return NotFound();
            var bytes = await System.IO.File.ReadAllBytesAsync(path, ct);
            // The content type comes from the file's bytes, not its URL: a file starting with
            // %PDF- is served as application/pdf, and anything unmatched as octet-stream.
            var content = bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ? "image/png"
                : bytes.Length >= 4 && bytes[0] == 255 && bytes[1] == 216 ? "image/jpeg"
                : bytes.Length >= 12 && System.Text.Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP" ? "image/webp"
                : bytes.Length >= 5 && System.Text.Encoding.ASCII.GetString(bytes, 0, 5) == "%PDF-" ? "application/pdf"
                : "application/octet-stream";
            // Makes browsers keep the chosen type rather than guess one.
            Response.Headers["X-Content-Type-Options"] = "nosniff";
            // The content belongs to one tenant, so caches must not store it.
            Response.Headers.CacheControl = "private, no-store";
            return File(bytes, content);
        }
        catch (OfflineRequestException e) { return StatusCode(e.Status, new { error = e.Message }); }
    }
}
