/*
 * Keeps one system setting row holding the UTC time of a worker's last completed pass.
 */
using CloudServer.Data;
using CloudServer.Models.Entities;

namespace CloudServer.Services;

/// <summary>Stamps the time a background worker last finished a pass (system setting <c>Presence:Workers</c>).</summary>
public static class PresenceService
{
    public const string Key = "Presence:Workers";

    public static async Task Touch(IServiceProvider services)
    {
        var db = services.GetRequiredService<CloudDb>();
        var row = await db.SystemSettings.SingleOrDefaultAsync(s => s.Key == Key);
        // The row is created on the first call and updated in place after that.
        if (row == null) db.SystemSettings.Add(row = new CloudSystemSetting { Key = Key });
        // The "O" round-trip format keeps full precision and the UTC marker, so the value parses
        // back exactly.
        row.Value = DateTime.UtcNow.ToString("O");
        row.LastModifiedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }
}
