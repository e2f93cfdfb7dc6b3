/*
 * Tests the program's startup by running it in two ways, against one database shared through
 * ProgramFixture. Some tests call the fixture's HTTP client. Others start child processes through
 * Run or spin up extra instances (a second server, a desktop instance). The database checks assume
 * the fixture's program has already started and seeded that database. The recovery-proof and
 * desktop-certificate tests work inside temporary directories and delete them in finally blocks,
 * so nothing they create outlives the test.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CloudServer.Tests;

/// <summary>The program's start on a fresh database, its second start, and its two command-line modes.</summary>
public class StartupTests : IClassFixture<ProgramFixture>
{
    private readonly ProgramFixture _program;
    public StartupTests(ProgramFixture program) => _program = program;

    /// <summary>
    /// Starts the program with the given environment and arguments and returns its exit code
    /// together with stdout and stderr. Both streams are read before waiting for exit so a full
    /// pipe cannot block the child; the combined text serves as the assertion message when a run
    /// fails.
    /// </summary>
    private static async Task<(int Code, string Output)> Run(IDictionary<string, string> environment, params string[] args)
    {
        using var process = Process.Start(ProgramFixture.Command(environment, args))!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output + await error);
    }

    [Fact]
    public async Task StartMigratesSeedsAndServes()
    {
        var health = await _program.Client.GetAsync("/cloud-api/healthz");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);

        // Auto-redirect is off so the 302 from the API root can be asserted itself rather than the
        // page it points to.
        using var noRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = _program.BaseAddress };
        var root = await noRedirect.GetAsync("/cloud-api");
        Assert.Equal(HttpStatusCode.Redirect, root.StatusCode);
        Assert.Equal("/cloud-api/swagger", root.Headers.Location?.ToString());

        // Each of the five Swagger documents must be served and must parse as JSON with a paths
        // property; the document name prefixes the failure message.
        foreach (var doc in new[] { "super-admin", "gym-owner", "tenant", "public", "device" })
        {
            var swagger = await _program.Client.GetAsync($"/cloud-api/swagger/{doc}/swagger.json");
            Assert.True(swagger.IsSuccessStatusCode, doc + ": " + await swagger.Content.ReadAsStringAsync());
            using var json = JsonDocument.Parse(await swagger.Content.ReadAsStringAsync());
            Assert.True(json.RootElement.TryGetProperty("paths", out _));
        }

        // After startup: no migration may be pending, there is one role row per entry in
        // CloudRoles.All, plans and credit packages are seeded, the configured super admin holds
        // the SuperAdmin role, and exactly one license signing key setting exists.
        using var db = _program.Database.Context();
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.Equal(CloudServer.Models.Entities.CloudRoles.All.Count(), await db.Roles.CountAsync());
        Assert.True(await db.SubscriptionPlans.AnyAsync());
        Assert.True(await db.CreditPackages.AnyAsync());
        var admin = await db.Users.SingleAsync(u => u.Email == ProgramFixture.SuperAdminEmail);
        Assert.True(await db.UserRoles.AnyAsync(r => r.UserId == admin.Id && db.Roles.Any(x => x.Id == r.RoleId && x.Name == "SuperAdmin")));
        Assert.Equal(1, await db.SystemSettings.CountAsync(s => s.Key == CloudServer.Helpers.LicenseSigner.SettingKey));
    }

    [Fact]
    public async Task SecondStartOnTheSameDatabaseComesUp()
    {
        // Counts and the signing key are captured before a second start so the test can show that
        // seeding on an existing database adds no rows and keeps the key.
        int plans, roles;
        string key;
        using (var db = _program.Database.Context())
        {
            plans = await db.SubscriptionPlans.CountAsync();
            roles = await db.Roles.CountAsync();
            key = (await db.SystemSettings.SingleAsync(s => s.Key == CloudServer.Helpers.LicenseSigner.SettingKey)).Value;
        }
        // The second instance runs over the same database; it is stopped in finally even when the
        // health check fails.
        var second = new ProgramFixture.Second(_program.Database);
        try
        {
            await second.StartAsync();
            Assert.Equal(HttpStatusCode.OK, (await second.Client.GetAsync("/cloud-api/healthz")).StatusCode);
        }
        finally { await second.StopAsync(); }
        using var check = _program.Database.Context();
        Assert.Equal(plans, await check.SubscriptionPlans.CountAsync());
        Assert.Equal(roles, await check.Roles.CountAsync());
        Assert.Equal(key, (await check.SystemSettings.SingleAsync(s => s.Key == CloudServer.Helpers.LicenseSigner.SettingKey)).Value);
    }

    [Fact]
    public async Task RecoveryProofVerifiesAndRefusesAChangedOne()
    {
        var dir = Directory.CreateTempSubdirectory("cgym-recovery-");
        try
        {
            var keys = Directory.CreateDirectory(Path.Combine(dir.FullName, "keys"));
            // The key path and a random base64-encoded 32-byte config key are all that the
            // recovery-proof commands receive from this test.
            var environment = new Dictionary<string, string>
            {
                ["BrowserSessions__KeyPath"] = keys.FullName,
                ["CACCESS_CONFIG_KEY"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            };
            var proof = Path.Combine(dir.FullName, "proof.json");
            var created = await Run(environment, "--recovery-proof-create", proof);
            Assert.True(created.Code == 0, created.Output);
            Assert.Equal(0, (await Run(environment, "--recovery-proof-verify", proof)).Code);

            // Reading the proof as a dictionary of JsonElement keeps every other field unchanged
            // when it is written back, so only the Digest differs.
            var document = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(proof))!;
            document["Digest"] = JsonSerializer.SerializeToElement(new string('0', 64));
            File.WriteAllText(proof, JsonSerializer.Serialize(document));
            Assert.NotEqual(0, (await Run(environment, "--recovery-proof-verify", proof)).Code);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public async Task DesktopCertificateLetsADesktopInstanceStart()
    {
        var dir = Directory.CreateTempSubdirectory("cgym-desktop-");
        try
        {
            var path = Path.Combine(dir.FullName, "platform.pem");
            // The child gets the fixture's environment, so it reads the same database whose
            // signing key is checked next.
            var created = await Run(_program.Environment(), "--desktop-cert-create", path);
            Assert.True(created.Code == 0, created.Output);
            using (var db = _program.Database.Context())
            {
                // The stored private key PEM is loaded and its public key re-exported as
                // SubjectPublicKeyInfo PEM; the written file must match that text exactly.
                using var signing = RSA.Create();
                signing.ImportFromPem((await db.SystemSettings.SingleAsync(s => s.Key == CloudServer.Helpers.LicenseSigner.SettingKey)).Value);
                Assert.Equal(signing.ExportSubjectPublicKeyInfoPem(), File.ReadAllText(path));
            }

            // The desktop instance is given the exported certificate and its own state directory;
            // with no licence activated it reports trial mode.
            var desktop = new DesktopFixture(path, Path.Combine(dir.FullName, "state"));
            try
            {
                await desktop.StartAsync();
                var status = await desktop.Client.GetAsync("/cloud-api/desktop/status");
                Assert.Equal(HttpStatusCode.OK, status.StatusCode);
                using var json = JsonDocument.Parse(await status.Content.ReadAsStringAsync());
                Assert.Equal("trial", json.RootElement.GetProperty("licence").GetProperty("mode").GetString());
            }
            finally
            {
                await desktop.StopAsync();
                // The desktop fixture's database is disposed after the instance stops, and the
                // temp directory is removed last.
                desktop.Database.Dispose();
            }
        }
        finally { dir.Delete(true); }
    }
}
