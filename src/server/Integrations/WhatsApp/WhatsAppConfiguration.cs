/*
 * Keeps each gym's WhatsApp Cloud API settings as one JSON system-setting row, keyed by the gym
 * id, with the access token encrypted by data protection. Get reads and deserializes that row.
 * Upsert reads the same row, keeps or re-encrypts the token and bumps Version, but it only changes
 * tracked entities on db, so a SaveChanges call is needed to persist them. Valid checks the
 * identifier formats.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.RegularExpressions;
using CloudServer.Data;
using CloudServer.Models.Entities;

namespace CloudServer.Integrations.WhatsApp;

/// <summary>Per-gym Cloud API coordinates.</summary>
public sealed record WhatsAppConfiguration(string ApiVersion, string BusinessAccountId, string PhoneNumberId,
                                           string ProtectedToken, int Version);

public sealed class WhatsAppRegistry(IDataProtectionProvider protection)
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each gym maps to exactly one key.
    /// </summary>
    public static string Key(Guid gym) => "WhatsAppTenant:" + gym.ToString("N");

    /// <summary>
    /// The gym id is a sub-purpose, so Unprotect must get the same gym id; text protected for one
    /// gym throws when unprotected under another.
    /// </summary>
    public string Protect(string token, Guid gym) =>
        protection.CreateProtector("cGym.WhatsApp", gym.ToString("N")).Protect(token);

    public string Unprotect(string token, Guid gym) =>
        protection.CreateProtector("cGym.WhatsApp", gym.ToString("N")).Unprotect(token);

    public async Task<WhatsAppConfiguration?> Get(CloudDb db, Guid gym, CancellationToken ct = default)
    {
        // SingleOrDefaultAsync throws if two undeleted rows share the key.
        var raw = await db.SystemSettings.Where(s => s.Key == Key(gym) && !s.IsDeleted)
            .Select(s => s.Value).SingleOrDefaultAsync(ct);
        return raw is null ? null : JsonSerializer.Deserialize<WhatsAppConfiguration>(raw);
    }

    /// <summary>
    /// Saves the gym's coordinates with the token protected, moving Version on. A blank token keeps the stored one,
    /// for the same business account only; false when there is none to keep (the account changed or was never set).
    /// </summary>
    public async Task<bool> Upsert(CloudDb db, Guid gym, Guid operatorId, string apiVersion, string businessAccountId,
        string phoneNumberId, string? token, bool enabled, CloudSystemSetting? evidence)
    {
        var row = await db.SystemSettings.SingleOrDefaultAsync(s => s.Key == Key(gym) && !s.IsDeleted);
        var current = row is null ? null : JsonSerializer.Deserialize<WhatsAppConfiguration>(row.Value);
        // With no stored row, current is null, so a blank token returns false. A blank token with
        // a different business account also returns false.
        if (string.IsNullOrWhiteSpace(token) && current?.BusinessAccountId != businessAccountId) return false;
        // A blank token reuses the stored ciphertext unchanged.
        var protectedToken = string.IsNullOrWhiteSpace(token) ? current!.ProtectedToken : Protect(token, gym);
        if (row is null) db.SystemSettings.Add(row = new CloudSystemSetting { Key = Key(gym) });
        // Version starts at 1 for a new row; a stored Version of 3 becomes 4.
        row.Value = JsonSerializer.Serialize(new WhatsAppConfiguration(apiVersion, businessAccountId,
            phoneNumberId, protectedToken, (current?.Version ?? 0) + 1));
        row.Description = $"WhatsApp configuration, saved by {operatorId}";
        row.LastModifiedAt = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// "v19.0" matches, but "v0.1" and "v19.1" do not; both ids must be 5 to 30 digits.
    /// </summary>
    public static bool Valid(WhatsAppConfiguration c) =>
        Regex.IsMatch(c.ApiVersion, @"^v[1-9][0-9]{0,2}\.0$") &&
        Regex.IsMatch(c.BusinessAccountId, @"^[0-9]{5,30}$") &&
        Regex.IsMatch(c.PhoneNumberId, @"^[0-9]{5,30}$");
}
