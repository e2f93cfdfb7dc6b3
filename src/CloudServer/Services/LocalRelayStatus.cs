namespace CloudServer.Services;

/// <summary>
/// Whether the desktop's local relay (setting <c>LocalRelay:Url</c>) answers, and whether protected actions through it
/// are switched on (<c>LocalRelay:ProtectedActionsEnabled</c>). No relay configured: not reachable, nothing enabled.
/// </summary>
public sealed record LocalRelayStatus(bool Reachable, bool ProtectedActionsEnabled, string Message)
{
    public static async Task<LocalRelayStatus> CheckAsync(IConfiguration configuration)
    {
        var url = configuration["LocalRelay:Url"];
        if (string.IsNullOrWhiteSpace(url))
            return new(false, false, "No local relay is configured; protected actions run on the desktop.");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var response = await http.GetAsync(url);
            var enabled = response.IsSuccessStatusCode && configuration.GetValue<bool>("LocalRelay:ProtectedActionsEnabled");
            return new(response.IsSuccessStatusCode, enabled,
                response.IsSuccessStatusCode ? "Local relay reachable." : $"Local relay answered {(int)response.StatusCode}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            return new(false, false, "Local relay unreachable: " + ex.Message);
        }
    }
}
