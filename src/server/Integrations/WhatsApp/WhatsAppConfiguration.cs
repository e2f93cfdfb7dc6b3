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
    public static string Key(Guid gym) => "WhatsAppTenant:" + gym.ToString("N");

    public string Protect(string token, Guid gym) =>
        protection.CreateProtector("cGym.WhatsApp", gym.ToString("N")).Protect(token);

    public string Unprotect(string token, Guid gym) =>
        protection.CreateProtector("cGym.WhatsApp", gym.ToString("N")).Unprotect(token);

    public async Task<WhatsAppConfiguration?> Get(CloudDb db, Guid gym, CancellationToken ct = default)
    {
        var raw = await db.SystemSettings.Where(s => s.Key == Key(gym) && !s.IsDeleted)
            .Select(s => s.Value).SingleOrDefaultAsync(ct);
        return raw is null ? null : JsonSerializer.Deserialize<WhatsAppConfiguration>(raw);
    }

    public static bool Valid(WhatsAppConfiguration c) =>
        Regex.IsMatch(c.ApiVersion, @"^v[1-9][0-9]{0,2}\.0$") &&
        Regex.IsMatch(c.BusinessAccountId, @"^[0-9]{5,30}$") &&
        Regex.IsMatch(c.PhoneNumberId, @"^[0-9]{5,30}$");
}
