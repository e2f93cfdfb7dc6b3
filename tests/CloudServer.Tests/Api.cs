using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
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
        // The token is read from data.token of the answer; a successful answer without it throws
        // here.
        return JsonDocument.Parse(body).RootElement.GetProperty("data").GetProperty("token").GetString()!;
    }

    public static Task<string> SignInAsSuperAdmin(this HttpClient client) =>
        client.SignIn(ProgramFixture.SuperAdminEmail, ProgramFixture.SuperAdminPassword);

    /// <summary>A client of the same program that sends the token as its bearer.</summary>
    public static HttpClient WithToken(this HttpClient client, string token)
    {
        // A separate client that shares only the base address, so relative routes still reach the
        // same program. The caller owns it; nothing here disposes it.
        var signedIn = new HttpClient { BaseAddress = client.BaseAddress };
        signedIn.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return signedIn;
    }

    /// <summary>
    /// Keyed weakly by the fixture, so the entry goes away with it. The Task is stored rather than
    /// the client, so tests running at the same time await one sign-in. A failed sign-in stays
    /// stored as a faulted task for that fixture.
    /// </summary>
    private static readonly ConditionalWeakTable<ProgramFixture, Task<HttpClient>> SuperAdmins = new();

    /// <summary>A client signed in as the seeded super admin, one per started program (sign-in allows 10 a minute).</summary>
    public static Task<HttpClient> SuperAdmin(this ProgramFixture program) =>
        SuperAdmins.GetValue(program, async p => p.Client.WithToken(await p.Client.SignInAsSuperAdmin()));

    /// <summary>The <c>data</c> of an ApiResponse answer; fails with the body when the call did not succeed.</summary>
    public static async Task<JsonElement> ReadData(this HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"{(int)response.StatusCode}: {body}");
        // Clone gives an element that does not depend on the parsed document, so callers can keep
        // it.
        return JsonDocument.Parse(body).RootElement.GetProperty("data").Clone();
    }

    /// <summary>
    /// A gym the super admin provisions in one call: the gym, its main branch, its owner (role GymOwner) and an
    /// active subscription on the plan with that code, ending a year on.
    /// </summary>
    public static async Task<(Guid GymId, Guid OwnerId, Guid SubscriptionId)> ProvisionGym(this HttpClient superAdmin,
        string name, string ownerEmail, string ownerPassword, string planCode = "professional", DateTime? endsAt = null)
    {
        var plans = await (await superAdmin.GetAsync("/cloud-api/super-admin/plans")).ReadData();
        // First throws when no plan has that code.
        var planId = plans.EnumerateArray().First(p => p.GetProperty("code").GetString() == planCode).GetProperty("id").GetGuid();
        // Without endsAt, the subscription ends a year after now, in UTC.
        var result = await (await superAdmin.PostAsJsonAsync("/cloud-api/super-admin/gyms/provision", new
        {
            gym = new { name },
            owner = new { email = ownerEmail, password = ownerPassword, fullName = name + " owner", role = "GymOwner" },
            planId,
            endsAt = endsAt ?? DateTime.UtcNow.AddYears(1),
        })).ReadData();
        return (result.GetProperty("gym").GetProperty("id").GetGuid(), result.GetProperty("owner").GetProperty("id").GetGuid(),
            result.GetProperty("subscription").GetProperty("id").GetGuid());
    }
}

/// <summary>The stand-ins of the outside hosts (stubs/, built with the tests), started as a process on a free loopback port.</summary>
public sealed class Stubs : IAsyncDisposable
{
    private readonly Process _process;
    public Uri BaseAddress { get; }
    /// <summary>
    /// A Uri with no path prints with a trailing '/', so it is trimmed to let callers append paths.
    /// </summary>
    public string Url => BaseAddress.ToString().TrimEnd('/');
    /// <summary>A client of the stand-ins, to set up and read what they hold.</summary>
    public HttpClient Client { get; }

    private Stubs(Process process, Uri baseAddress) => (_process, BaseAddress, Client) = (process, baseAddress, new HttpClient { BaseAddress = baseAddress });

    public static async Task<Stubs> Start(IDictionary<string, string> environment)
    {
        var program = new DirectoryInfo(ProgramFixture.ProgramDirectory); // <root>/src/bin/<Configuration>/net10.0
        // Four parents up from net10.0 (net10.0, configuration, bin, src) is the root. The stubs
        // are taken from the same configuration, for example <root>/stubs/bin/Debug/net10.0.
        var directory = Path.Combine(program.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "bin", program.Parent.Name, "net10.0");
        var info = new ProcessStartInfo("dotnet", Path.Combine(directory, "Stubs.dll")) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        var baseAddress = new Uri($"http://127.0.0.1:{ProgramFixture.FreePort()}");
        // The caller's environment is applied after this line, so it can replace the address.
        info.Environment["ASPNETCORE_URLS"] = baseAddress.ToString();
        foreach (var (key, value) in environment) info.Environment[key] = value;
        var stubs = new Stubs(Process.Start(info)!, baseAddress);
        // Redirected output is read as it comes, so a full pipe cannot block the stubs.
        stubs._process.BeginOutputReadLine();
        stubs._process.BeginErrorReadLine();
        // Polls every 200 ms for up to a minute. Any HTTP answer, even 404, counts as started;
        // only a refused connection is retried.
        for (var deadline = DateTime.UtcNow.AddMinutes(1); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            if (stubs._process.HasExited) throw new InvalidOperationException("The stubs stopped at start");
            // The exit check comes before the request, so a crash at start fails at once instead
            // of after the full minute.
            try { await stubs.Client.GetAsync("/"); return stubs; } catch (HttpRequestException) { }
        }
        throw new TimeoutException("The stubs did not start");
    }

    public async ValueTask DisposeAsync()
    {
        // Waiting for the exit also frees the port before the client is disposed.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        Client.Dispose();
    }
}
