/*
 * Keeps cAccess connection settings for each gym, and optionally each branch, as JSON rows in
 * SystemSettings, with the API token sealed by AES-GCM and bound to the gym id. The registry reads
 * these rows, checks the origin against an allow-list, unseals the token and falls back to the
 * legacy single-gym settings. A background service lists every configured gym on each pass and
 * keeps one CAccessBridgeWorker per binding. It rebuilds a worker when the binding's content hash
 * changes, runs it when it is due or a retry is pending, and disposes workers whose bindings are
 * gone. The registry's per-binding state objects are shared between the service and its workers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Desktop;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Integrations.CAccess;

public record CAccessConfigurationDto(bool Enabled, string BaseUrl, string SiteCode, int PollSeconds, string? Token, Guid? BranchId = null, string? Version = null);

/// <summary>
/// Stored JSON shape; the token exists here only in protected form.
/// </summary>
public sealed record CAccessTenantConfiguration(bool Enabled, string BaseUrl, string SiteCode, int PollSeconds, string ProtectedToken, Guid? BranchId = null);

public sealed class CAccessCredentialProtector(IConfiguration configuration)
{
    /// <summary>
    /// Read on every call and throws if CACCESS_CONFIG_KEY is absent; AesGcm rejects keys that are
    /// not 16, 24 or 32 bytes.
    /// </summary>
    private byte[] Key() => Convert.FromBase64String(configuration["CACCESS_CONFIG_KEY"] ?? throw new InvalidOperationException("cAccess configuration encryption key is not configured"));

    public string Protect(string token, Guid gym)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plaintext = Encoding.UTF8.GetBytes(token);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(Key(), 16);
        // The gym id is associated data, so a sealed token copied into another gym's row fails
        // authentication on Unprotect.
        aes.Encrypt(nonce, plaintext, ciphertext, tag, gym.ToByteArray());
        // Layout is nonce(12) + tag(16) + ciphertext, so a 20-byte token yields 48 bytes, or 64
        // base64 characters.
        return Convert.ToBase64String(nonce.Concat(tag).Concat(ciphertext).ToArray());
    }

    public string Unprotect(string value, Guid gym)
    {
        var bytes = Convert.FromBase64String(value);
        // Requires at least one ciphertext byte after the 28-byte nonce and tag header.
        if (bytes.Length < 29) throw new CryptographicException("Invalid protected cAccess credential");
        var plain = new byte[bytes.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        // Throws CryptographicException when the tag does not verify, for example with a different
        // key or gym.
        aes.Decrypt(bytes.AsSpan(0, 12), bytes.AsSpan(28), bytes.AsSpan(12, 16), plain, gym.ToByteArray());
        return Encoding.UTF8.GetString(plain);
    }
}

public sealed class CAccessTenantRegistry(CAccessSettings legacy, CAccessCredentialProtector protector, IConfiguration config)
{
    /// <summary>
    /// Keyed "CAccessTenant:{gym}:{branch}"; a null branch interpolates as empty, so gym-level keys
    /// end with a colon.
    /// </summary>
    private readonly ConcurrentDictionary<string, CAccessBridgeState> _states = new();

    /// <summary>
    /// Replaces any existing state, so a rebuilt worker starts from a fresh state object that State
    /// then returns.
    /// </summary>
    public CAccessBridgeState Reset(Guid gym, Guid? branch = null)
    {
        var state = new CAccessBridgeState();
        _states[$"{Key(gym)}:{branch}"] = state;
        return state;
    }

    public static string Key(Guid gym) => "CAccessTenant:" + gym.ToString("N");
    public CAccessBridgeState State(Guid gym, Guid? branch = null) => _states.GetOrAdd($"{Key(gym)}:{branch}", _ => new());

    public static string BranchKey(Guid gym, Guid branch) => "CAccessBranch:" + gym.ToString("N") + ":" + branch.ToString("N");

    public bool AllowedUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
            return false;
        if (DesktopRuntime.Enabled(config) && IPAddress.TryParse(uri.Host, out var address))
        {
            if (IPAddress.IsLoopback(address)) return true;
            // IPv4-mapped IPv6 addresses are checked in their IPv4 form.
            var bytes = address.MapToIPv4().GetAddressBytes();
            if (bytes[0] == 10 || (bytes[0] == 192 && bytes[1] == 168) || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31))
                return true;
        }
        // Origins that fail to parse, including an unset legacy BaseUrl, never match.
        var origins = (config["CAccessCloud:AllowedOrigins"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Append(legacy.BaseUrl);
        return origins.Any(origin => Uri.TryCreate(origin, UriKind.Absolute, out var parsed) && string.Equals(uri.GetLeftPart(UriPartial.Authority), parsed.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase));
    }

    public async Task<CAccessSettings?> Settings(CloudDb db, Guid gym, CancellationToken ct = default, Guid? branch = null)
    {
        // SingleOrDefaultAsync throws if more than one live row shares the key.
        var json = await db.SystemSettings.AsNoTracking().Where(x => x.Key == (branch.HasValue ? BranchKey(gym, branch.Value) : Key(gym)) && !x.IsDeleted).Select(x => x.Value).SingleOrDefaultAsync(ct);
        // Without a row, legacy settings apply only at gym level, when legacy is enabled and its
        // GymId matches.
        if (json is null) return !branch.HasValue && legacy.Enabled && legacy.GymId == gym ? legacy : null;
        var cfg = JsonSerializer.Deserialize<CAccessTenantConfiguration>(json)!;
        // The origin is re-checked on every read, so removing it from the allow-list stops saved
        // bindings from loading.
        if (!AllowedUrl(cfg.BaseUrl)) throw new InvalidOperationException("cAccess origin is no longer allowed");
        return new CAccessSettings { Enabled = cfg.Enabled, BaseUrl = cfg.BaseUrl, SiteCode = cfg.SiteCode, Token = protector.Unprotect(cfg.ProtectedToken, gym), GymId = gym, BranchId = cfg.BranchId ?? branch, PollSeconds = cfg.PollSeconds };
    }

    /// <summary>
    /// Returns the gym-level binding first, then each branch row whose key suffix parses as an "N"
    /// guid. An exception from Settings aborts the whole list.
    /// </summary>
    public async Task<List<CAccessSettings>> Bindings(CloudDb db, Guid gym, CancellationToken ct = default)
    {
        var prefix = "CAccessBranch:" + gym.ToString("N") + ":";
        var keys = await db.SystemSettings.AsNoTracking().Where(x => x.Key.StartsWith(prefix) && !x.IsDeleted).Select(x => x.Key).ToListAsync(ct);
        var result = new List<CAccessSettings>();
        if (await Settings(db, gym, ct) is { } gymBinding) result.Add(gymBinding);
        foreach (var key in keys)
            if (Guid.TryParseExact(key[prefix.Length..], "N", out var branch) && await Settings(db, gym, ct, branch) is { } binding) result.Add(binding);
        return result;
    }

    public async Task<List<Guid>> Gyms(CloudDb db, CancellationToken ct)
    {
        var keys = await db.SystemSettings.AsNoTracking().Where(x => (x.Key.StartsWith("CAccessTenant:") || x.Key.StartsWith("CAccessBranch:")) && !x.IsDeleted).Select(x => x.Key).ToListAsync(ct);
        // The second colon-separated segment of both key formats is the gym id; keys that do not
        // parse are dropped.
        var ids = keys.Select(k => Guid.TryParseExact(k.Split(':')[1], "N", out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).Distinct().ToList();
        if (legacy.Enabled && !ids.Contains(legacy.GymId)) ids.Add(legacy.GymId);
        return ids;
    }
}

public sealed class CAccessTenantWorker(IServiceScopeFactory scopes, IHttpClientFactory http, CAccessTenantRegistry registry, ILogger<CAccessBridgeWorker> workerLog, ILogger<CAccessTenantWorker> log) : BackgroundService
{
    /// <summary>
    /// Tracks the content hash, worker and next due time for each gym/branch key; a Dictionary is
    /// enough because only the polling callback and the final cleanup touch it.
    /// </summary>
    private readonly Dictionary<string, (string Hash, CAccessBridgeWorker Worker, DateTime NextPoll)> _workers = [];
    /// <summary>
    /// Cancellation is swallowed only when shutdown was requested, and every worker is disposed on
    /// exit either way.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            await BackgroundPolling.RunAsync(async token =>
        {
            // Each pass gets its own scope and therefore its own CloudDb.
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<CloudDb>();
            var ids = await registry.Gyms(db, token);
            var liveKeys = new HashSet<string>();
            foreach (var id in ids)
            {
                try
                {
                    foreach (var binding in await registry.Bindings(db, id, token))
                    {
                        var key = id.ToString("N") + ":" + binding.BranchId;
                        liveKeys.Add(key);
                        // The hash covers the serialized binding, including the unsealed token, so
                        // any settings or token change rebuilds the worker.
                        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(binding))));
                        var changed = !_workers.TryGetValue(key, out var old) || old.Hash != hash;
                        if (changed)
                        {
                            // When the key is new, old is the default tuple and its Worker is
                            // null.
                            old.Worker?.Dispose();
                            var client = new CAccessApiClient(http.CreateClient("caccess-tenant"), binding);
                            old = (hash, new CAccessBridgeWorker(scopes, client, binding, registry.Reset(id, binding.BranchId), workerLog), DateTime.MinValue);
                        }
                        // Evaluated before the condition so a pending retry is consumed on every
                        // pass.
                        var retryTaken = registry.State(id, binding.BranchId).TakeRetry();
                        if (changed || old.NextPoll <= DateTime.UtcNow || retryTaken)
                        {
                            await old.Worker!.RunOnce(token);
                            old.NextPoll = DateTime.UtcNow.Add(old.Worker.NextPollDelay);
                        }
                        // The tuple is a value type, so the updated NextPoll only persists when it
                        // is written back here.
                        _workers[key] = old;
                    }
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // Failures go to the gym-level state, whichever binding failed. The gym's keys
                    // then miss liveKeys, so its workers are disposed below.
                    registry.State(id).Record(DateTime.UtcNow, 0, 1, "تعذر تجهيز ربط مواقع الصالة؛ راجع الإعدادات");
                    log.LogWarning("cAccess tenant preparation failed for {GymId}: {ExceptionType}", id, ex.GetType().Name);
                }
            }
            // ToArray snapshots the stale keys so the dictionary can be modified inside the loop.
            foreach (var stale in _workers.Keys.Except(liveKeys).ToArray()) { _workers[stale].Worker.Dispose(); _workers.Remove(stale); }
        }, log, nameof(CAccessTenantWorker), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), ct);
    }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally { foreach (var binding in _workers.Values) binding.Worker.Dispose(); _workers.Clear(); }
    }
}
