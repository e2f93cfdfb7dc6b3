/*
 * Serves gym staff through HTTP endpoints under cloud-api/owner. Most actions forward to one of
 * three injected services and pass the returned ApiResponse through R, so the service decides both
 * the body and the status code. Access requires one of the five class-level roles, and some
 * actions add a second Authorize attribute that narrows it further. The checkout and receipt
 * actions first read the gym id from CurrentUser and return 401 when it is missing. The receipt
 * action builds a printable HTML page, passing every text value through Html before inserting it.
 */
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Dtos;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net;


namespace CloudServer.Controllers;

/// <summary>
/// Request body for automatic peak settings. If a payload omits a property, OccupancyThreshold
/// stays at 30, PriceMultiplier at 1.5 and IsEnabled at false.
/// </summary>
public class AutoPeakConfigDto
{
    public bool IsEnabled { get; set; }
    public int OccupancyThreshold { get; set; } = 30;
    public decimal PriceMultiplier { get; set; } = 1.5m;
}

/// <summary>
/// ASP.NET Core requires every Authorize attribute on the class and the action to pass. An action
/// marked GymOwner therefore admits only GymOwner, even though the class allows five roles.
/// </summary>
[ApiController]
[Route("cloud-api/owner")]
[Authorize(Roles = "GymOwner,BranchManager,Reception,Accountant,Viewer")]
[TenantScope("gym_owner")]
[SubscriptionGuard]
[SwaggerGroup("gym-owner")]
public class GymOwnerController : ControllerBase
{
    /// <summary>
    /// _svc covers most reads and writes, _extras covers user edits and logs, _auth creates users,
    /// and _stripe builds checkout sessions.
    /// </summary>
    private readonly IGymOwnerService _svc;
    private readonly IGymOwnerExtras _extras;
    private readonly IAuthService _auth;
    private readonly IStripeService _stripe;

    public GymOwnerController(IGymOwnerService svc, IGymOwnerExtras extras, IAuthService auth, IStripeService stripe)
    {
        _svc = svc; _extras = extras; _auth = auth; _stripe = stripe;
    }

    [HttpGet("dashboard")]
    public async Task<IActionResult> Dashboard() => R(await _svc.Dashboard());

    /// <summary>
    /// The subscription, invoice, checkout and receipt actions carry AllowExpiredSubscription in
    /// addition to the class-level SubscriptionGuard.
    /// </summary>
    [HttpGet("subscription")]
    [AllowExpiredSubscription]
    public async Task<IActionResult> Subscription() => R(await _svc.GetSubscription());

    [HttpGet("invoices")]
    [AllowExpiredSubscription]
    public async Task<IActionResult> Invoices() => R(await _svc.ListInvoices());

    [HttpPost("billing/checkout")]
    [Authorize(Roles = "GymOwner")]
    [AllowExpiredSubscription]
    public async Task<IActionResult> CreateCheckout([FromBody] BillingCheckoutRequest dto)
    {
        var gymId = CurrentUser.GetGymId();
        // The request is rejected with 401 before any Stripe call when the caller has no gym id.
        if (gymId is null) return Unauthorized();

        try
        {
            // The gym id comes from the caller's identity rather than the body, so the body
            // chooses only the subscription and the redirect URLs.
            var checkoutUrl = await _stripe.CreateCheckoutSession(gymId.Value, dto.SubscriptionId, dto.SuccessUrl, dto.CancelUrl);
            return Ok(new { checkoutUrl });
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("STRIPE_SECRET_KEY"))
        {
            return StatusCode(503, new { success = false, message = "Stripe payments are not yet configured on this server." });
        }
        catch (Exception ex)
        {
            // Any other failure returns 500, with the exception message as the body's message.
            return StatusCode(500, new { success = false, message = ex.Message });
        }
    }

    [HttpGet("invoices/{id:guid}/receipt")]
    [AllowExpiredSubscription]
    public async Task<IActionResult> InvoiceReceipt(Guid id)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized();

        // The lookup takes both the caller's gym id and the invoice id. A null result becomes 404.
        var receipt = await _svc.GetInvoiceForReceipt(gymId.Value, id);
        if (receipt is null) return NotFound();

        // Every text field is encoded through Html. Dates use the dd/MM/yyyy format, a missing
        // PaidAt or a null PaymentSource shows a dash, and Amount is inserted with its default
        // formatting.
        var html = $@"<!DOCTYPE html>
<html lang=""ar"" dir=""rtl"">
<head>
<meta charset=""utf-8""/>
<title>Receipt {Html(receipt.Number)}</title>
</head>
<body style=""font-family:Segoe UI,Arial,sans-serif;max-width:600px;margin:40px auto;color:#1a1a1a;"">
<h1 style=""color:#16a34a;"">cGym — إيصال دفع</h1>
<p style=""color:#6b7280;"">Receipt #{Html(receipt.Number)}</p>
<table style=""width:100%;border-collapse:collapse;margin-top:16px;"">
<tr><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;color:#6b7280;"">رقم الفاتورة</td><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;""><strong>{Html(receipt.Number)}</strong></td></tr>
<tr><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;color:#6b7280;"">الصالة</td><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;"">{Html(receipt.GymName)}</td></tr>
<tr><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;color:#6b7280;"">الخطة</td><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;"">{Html(receipt.PlanName)}</td></tr>
<tr><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;color:#6b7280;"">تاريخ الإصدار</td><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;"">{receipt.IssuedAt:dd/MM/yyyy}</td></tr>
<tr><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;color:#6b7280;"">تاريخ الدفع</td><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;"">{(receipt.PaidAt.HasValue ? receipt.PaidAt.Value.ToString("dd/MM/yyyy") : "—")}</td></tr>
<tr><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;color:#6b7280;"">طريقة الدفع</td><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;"">{Html(receipt.PaymentSource ?? "—")}</td></tr>
<tr><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;color:#6b7280;"">الحالة</td><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;"">{Html(receipt.Status)}</td></tr>
<tr><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;color:#6b7280;"">المبلغ</td><td style=""padding:8px 4px;border-bottom:1px solid #e5e7eb;font-size:1.5rem;font-weight:bold;color:#16a34a;"">{receipt.Amount} {Html(receipt.Currency)}</td></tr>
</table>
<br/>
<button onclick=""window.print()"" style=""padding:8px 16px;background:#16a34a;color:#fff;border:none;border-radius:6px;cursor:pointer;"">طباعة / حفظ PDF</button>
<p style=""color:#9ca3af;font-size:0.75rem;margin-top:32px;"">cGym — Powered by Lumora</p>
</body>
</html>";

        // The charset in the header matches the page's meta tag, so the Arabic labels display
        // correctly.
        return Content(html, "text/html; charset=utf-8");
    }

    [HttpGet("payment-requests")]
    public async Task<IActionResult> PaymentRequests() => R(await _svc.ListPaymentRequests());

    [HttpPost("payment-requests")]
    public async Task<IActionResult> SubmitPayment([FromBody] PaymentRequestSubmitDto dto) => R(await _svc.SubmitPaymentRequest(dto));

    /// <summary>
    /// take and skip pass through as nullable values, so any paging default is chosen by
    /// ListMembers.
    /// </summary>
    [HttpGet("members")]
    public async Task<IActionResult> Members([FromQuery] int? take, [FromQuery] int? skip) =>
        R(await _svc.ListMembers(take, skip));

    [HttpPut("members/{id:guid}")]
    public async Task<IActionResult> EditMember(Guid id, [FromBody] CloudMemberEditDto dto) => R(await _svc.EditMember(id, dto));

    [HttpGet("branches")]
    public async Task<IActionResult> Branches() => R(await _svc.ListMyBranches());

    [HttpGet("installations")]
    public async Task<IActionResult> Installations() => R(await _svc.ListMyInstallations());

    [HttpGet("notifications")]
    public async Task<IActionResult> Notifications([FromQuery] bool unreadOnly = false) => R(await _svc.ListNotifications(unreadOnly));

    [HttpPost("notifications/{id:guid}/read")]
    public async Task<IActionResult> MarkRead(Guid id) => R(await _svc.MarkNotificationRead(id));

    [HttpGet("users")]
    public async Task<IActionResult> Users() => R(await _svc.ListOwnerUsers());

    /// <summary>
    /// Unlike checkout, this action does not reject a missing gym id. It passes Guid.Empty to
    /// CreateOwnerUser instead.
    /// </summary>
    [HttpPost("users")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> CreateUser([FromBody] CreateOwnerUserRequest dto) =>
        R(await _auth.CreateOwnerUser(CurrentUser.GetGymId() ?? Guid.Empty, dto));

    /// <summary>
    /// No gym id is passed from here for update or delete; only the user id and the body reach
    /// _extras.
    /// </summary>
    [HttpPut("users/{id:guid}")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> UpdateUser(Guid id, [FromBody] OwnerUserUpdateDto dto) =>
        R(await _extras.UpdateOwnerUser(id, dto));

    [HttpDelete("users/{id:guid}")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> DeleteUser(Guid id) => R(await _extras.DeleteOwnerUser(id));

    /// <summary>
    /// since and take are optional filters handed to ListAttendance unchanged; Access below does
    /// the same for ListAccess.
    /// </summary>
    [HttpGet("attendance")]
    public async Task<IActionResult> Attendance([FromQuery] DateTime? since, [FromQuery] int? take) => R(await _extras.ListAttendance(since, take));

    [HttpGet("access")]
    public async Task<IActionResult> Access([FromQuery] DateTime? since, [FromQuery] int? take) => R(await _extras.ListAccess(since, take));

    /// <summary>
    /// A null installationId is passed as is to ListMyDevices.
    /// </summary>
    [HttpGet("devices")]
    public async Task<IActionResult> Devices([FromQuery] Guid? installationId) => R(await _extras.ListMyDevices(installationId));

    [HttpGet("license-events")]
    public async Task<IActionResult> LicenseEvents([FromQuery] int? take) => R(await _extras.ListLicenseEvents(take));

    [HttpGet("audit-logs")]
    public async Task<IActionResult> AuditLogs([FromQuery] int? take) => R(await _extras.ListAuditLogs(take));

    /// <summary>
    /// BranchManager may read permissions, but changing them below requires GymOwner.
    /// </summary>
    [HttpGet("users/{id:guid}/permissions")]
    [Authorize(Roles = "GymOwner,BranchManager")]
    public async Task<IActionResult> GetUserPermissions(Guid id) => R(await _svc.GetUserPermissions(id));

    [HttpPut("users/{id:guid}/permissions")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> SetUserPermissions(Guid id, [FromBody] SetUserFeaturePermissionsRequest req) =>
        R(await _svc.SetUserPermissions(id, req));

    /// <summary>
    /// Maps the service envelope to HTTP. A success gives 200 with the envelope, and a failure uses
    /// the envelope's own StatusCode; for example, StatusCode 404 yields a 404 with the same
    /// envelope as the body.
    /// </summary>
    private IActionResult R<T>(Models.Common.ApiResponse<T> r) =>
        r.IsSuccess ? Ok(r) : StatusCode(r.StatusCode, r);

    /// <summary>
    /// Null becomes an empty string, and other values are converted with ToString and then encoded,
    /// so "&lt;b&gt;" renders as the text "&amp;lt;b&amp;gt;".
    /// </summary>
    private static string Html(object? value) =>
        WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);
}
