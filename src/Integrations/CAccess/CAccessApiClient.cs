/*
 * Wraps the cAccess integration HTTP API for one gym site. It covers a health check that confirms
 * the account belongs to this site, paged access-event reads, person linking, and pushing or
 * revoking memberships. Synchronize is the entry point for one member. An ended membership whose
 * person is gone may be revoked, and every other path links the person first and then pushes. Each
 * write is followed by a check of the returned JSON, and a mismatch throws rather than counting as
 * success. All calls share one HttpClient whose base address, timeout and bearer token are set in
 * the constructor, and this client disposes it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.WebUtilities;

namespace CloudServer.Integrations.CAccess;

public sealed class CAccessApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly CAccessSettings _settings;
    /// <summary>
    /// Configures the supplied HttpClient in place. The trailing slash on the base address makes
    /// relative paths such as "health" append after v1/ instead of replacing its last segment, and
    /// a BaseUrl with or without a trailing slash gives the same address.
    /// </summary>
    public CAccessApiClient(HttpClient http, CAccessSettings settings)
    { _http = http; _settings = settings; _http.BaseAddress = new Uri(settings.BaseUrl.TrimEnd('/') + "/api/integrations/v1/"); _http.Timeout = TimeSpan.FromSeconds(12); _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.Token); }

    /// <summary>
    /// Disposing this client disposes the HttpClient passed to the constructor, so the caller hands
    /// over ownership.
    /// </summary>
    public void Dispose()=> _http.Dispose();

    public async Task CheckHealth(CancellationToken ct)
    {
        using var response = await _http.GetAsync("health", ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // GetProperty throws if either field is absent, so a malformed health body also fails the
        // check. Both comparisons are ordinal and case-sensitive.
        if (document.RootElement.GetProperty("provider").GetString() != "cgym" || document.RootElement.GetProperty("siteCode").GetString() != _settings.SiteCode)
            throw new InvalidOperationException("cAccess account provider or site does not match this gym");
    }

    /// <summary>
    /// Requests up to 200 events per page, and a null cursor asks for the first page. A JSON null
    /// body throws instead of returning null.
    /// </summary>
    public async Task<CAccessEventPage> Events(string? cursor, CancellationToken ct)
        => await _http.GetFromJsonAsync<CAccessEventPage>($"cgym/access-events?limit=200{(cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor))}", ct) ?? throw new InvalidOperationException("cAccess returned an empty event page");

    /// <summary>
    /// Makes sure cAccess has a person keyed by the user's GUID in its default hyphenated form. An
    /// existing person returns at once, and a 404 with code person_not_found leads to creating a
    /// link. Any other lookup failure throws with the lookup's status code.
    /// </summary>
    public async Task EnsurePersonLink(Guid userId, CancellationToken ct)
    {
        var personId = userId.ToString();
        using var lookup = await _http.GetAsync($"people/{Uri.EscapeDataString(personId)}", ct);
        if (lookup.IsSuccessStatusCode) return;
        if (!await Missing(lookup, "person_not_found", ct)) throw new HttpRequestException("cAccess person lookup failed", null, lookup.StatusCode);
        // The employee number is CGYM- followed by the GUID's 32 hex digits without hyphens.
        using var created = await _http.PostAsJsonAsync("person-links", new { externalPersonId = personId, employeeNumber = "CGYM-" + userId.ToString("N") }, ct);
        // A 409 means the link already exists, for instance one created between the lookup and
        // this post. A fresh lookup must then succeed for the link to count.
        if (created.StatusCode == HttpStatusCode.Conflict)
        {
            using var raced = await _http.GetAsync("people/" + Uri.EscapeDataString(personId), ct);
            raced.EnsureSuccessStatusCode();
            return;
        }
        // A 404 with employee_not_found becomes a distinct exception, so the worker records
        // enrollment_required instead of a generic failure.
        if (await Missing(created, "employee_not_found", ct)) throw new CAccessEnrollmentRequiredException();
        created.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Posts the complete desired membership state, then requires the response body to echo it
    /// back. A 2xx whose body differs in any compared field still throws.
    /// </summary>
    public async Task Push(CAccessEntitlement entitlement, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync("cgym/memberships", new
        {
            externalMemberId = entitlement.ExternalMemberId,
            externalPersonId = entitlement.ExternalPersonId,
            status = entitlement.Status,
            providerEventAt = entitlement.ProviderEventAt,
            providerRevision = entitlement.ProviderRevision,
            validFrom = entitlement.ValidFrom,
            validUntil = entitlement.ValidUntil,
            graceUntil = entitlement.GraceUntil,
            allowedSiteCodes = entitlement.AllowedSiteCodes
        }, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!Matches(document.RootElement, entitlement))
            throw new InvalidOperationException("cAccess did not confirm the requested membership state; review conflicting or newer provider updates");
    }

    /// <summary>
    /// Compares a timestamp field at millisecond precision and treats the expected value as UTC
    /// whatever its Kind. A missing field fails, and a null expected value needs an explicit JSON
    /// null. Example: a returned time ending in 00.1239Z and an expected time ending in 00.123 both
    /// truncate to the same millisecond count and match.
    /// </summary>
    private static bool SameTime(JsonElement row, string name, DateTime? expected)
    {
        if (!row.TryGetProperty(name, out var value)) return false;
        if (expected is null) return value.ValueKind == JsonValueKind.Null;
        return value.ValueKind == JsonValueKind.String && value.TryGetDateTimeOffset(out var parsed) && parsed.ToUnixTimeMilliseconds() == new DateTimeOffset(DateTime.SpecifyKind(expected.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    }

    private static bool Matches(JsonElement row, CAccessEntitlement expected)
    {
        if (!row.TryGetProperty("externalMemberId", out var member) || member.GetString() != expected.ExternalMemberId) return false;
        if (!row.TryGetProperty("externalPersonId", out var person) || person.GetString() != expected.ExternalPersonId) return false;
        if (!row.TryGetProperty("status", out var status) || status.GetString() != expected.Status) return false;
        if (!SameTime(row, "validFrom", expected.ValidFrom) || !SameTime(row, "validUntil", expected.ValidUntil) || !SameTime(row, "graceUntil", expected.GraceUntil)) return false;
        if (!row.TryGetProperty("allowedSiteCodes", out var sites) || sites.ValueKind != JsonValueKind.Array) return false;
        // Building a set ignores order and collapses duplicates, so ["A","A","B"] matches expected
        // ["B","A"]; comparison is ordinal.
        var actual = sites.EnumerateArray().Select(x => x.GetString()).ToHashSet(StringComparer.Ordinal);
        if (!actual.SetEquals(expected.AllowedSiteCodes)) return false;
        // Only an active state requires revokedAt to be present and null, and every other status
        // skips that check.
        return expected.Status != "active" || (row.TryGetProperty("revokedAt", out var revoked) && revoked.ValueKind == JsonValueKind.Null);
    }

    /// <summary>
    /// Reports "not found" only for a 404 with a JSON content type whose code field equals the
    /// given code. A 404 with other content, a different code or an unparsable body returns false,
    /// so callers treat it as a real failure.
    /// </summary>
    private static async Task<bool> Missing(HttpResponseMessage response, string code, CancellationToken ct)
    {
        if (response.StatusCode != HttpStatusCode.NotFound || response.Content.Headers.ContentType?.MediaType != "application/json") return false;
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return document.RootElement.TryGetProperty("code", out var value) && value.GetString() == code;
        }
        catch (JsonException) { return false; }
    }

    public async Task<CAccessSyncDisposition> Synchronize(CAccessEntitlement entitlement, CancellationToken ct)
    {
        // Only ended statuses check for a missing person. An active membership whose person is
        // gone goes on to EnsurePersonLink, which recreates the link.
        if (entitlement.Status is "cancelled" or "expired" or "suspended")
        {
            using var person = await _http.GetAsync($"people/{Uri.EscapeDataString(entitlement.ExternalPersonId)}", ct);
            if (await Missing(person, "person_not_found", ct))
            {
                var path = $"cgym/memberships/{Uri.EscapeDataString(entitlement.ExternalMemberId)}";
                using var membership = await _http.GetAsync(path, ct);
                // With neither a person nor a membership on cAccess there is nothing to revoke, so
                // the member counts as verified without any write.
                if (await Missing(membership, "membership_not_found", ct)) return CAccessSyncDisposition.VerifiedWithoutRemoteAccess;
                membership.EnsureSuccessStatusCode();
                using var previous = JsonDocument.Parse(await membership.Content.ReadAsStringAsync(ct));
                // The identity check stops a revoke from going to a row that the server returned
                // for a different member.
                if (!previous.RootElement.TryGetProperty("externalMemberId", out var previousMember) || previousMember.GetString() != entitlement.ExternalMemberId) throw new InvalidOperationException("cAccess membership identity does not match the requested member");
                using var revoked = await _http.PostAsJsonAsync(path + "/revoke", new { providerEventAt = entitlement.ProviderEventAt, providerRevision = entitlement.ProviderRevision }, ct);
                revoked.EnsureSuccessStatusCode();
                using var result = JsonDocument.Parse(await revoked.Content.ReadAsStringAsync(ct));
                var row = result.RootElement;
                // The revoke reply must name the same member, report status cancelled and carry a
                // string revokedAt. Otherwise the revocation is treated as unconfirmed.
                if (!row.TryGetProperty("externalMemberId", out var member) || member.GetString() != entitlement.ExternalMemberId || !row.TryGetProperty("status", out var status) || status.GetString() != "cancelled" || !row.TryGetProperty("revokedAt", out var revokedAt) || revokedAt.ValueKind != JsonValueKind.String) throw new InvalidOperationException("cAccess did not confirm revocation of the unlinked membership");
                return CAccessSyncDisposition.VerifiedWithoutRemoteAccess;
            }
            // Any person lookup result other than a 2xx or the person_not_found 404 throws here.
            person.EnsureSuccessStatusCode();
        }
        // Guid.Parse throws FormatException when ExternalPersonId is not a GUID, which the worker
        // records as a member failure.
        await EnsurePersonLink(Guid.Parse(entitlement.ExternalPersonId), ct);
        await Push(entitlement, ct);
        return CAccessSyncDisposition.Sent;
    }
}
