using System.Net.Http.Json;
using System.Text.Json;

namespace CloudServer.Tests;

/// <summary>Calls the tests share: sign-in and reading the API's answers.</summary>
public static class Api
{
    public static async Task<string> SignIn(this HttpClient client, string email, string password)
    {
        var response = await client.PostAsJsonAsync("/cloud-api/auth/login", new { email, password });
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Sign-in of {email} failed: {body}");
        return JsonDocument.Parse(body).RootElement.GetProperty("data").GetProperty("token").GetString()!;
    }

    public static Task<string> SignInAsSuperAdmin(this HttpClient client) =>
        client.SignIn(ProgramFixture.SuperAdminEmail, ProgramFixture.SuperAdminPassword);
}
