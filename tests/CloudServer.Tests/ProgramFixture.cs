/*
 * Runs the built server as a separate dotnet process for tests, on a fresh database and a free
 * loopback port, and talks to it over HTTP. ProgramFixture builds the environment from the fixed
 * settings and then each subclass's Settings, starts the dll and collects its output. It polls the
 * health endpoint until the server is ready, it exits, or two minutes pass. StubbedProgram starts
 * the stub hosts before the server and disposes them after. DesktopFixture adds desktop-mode
 * settings, and StartAsync turns its secret into a request header.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace CloudServer.Tests;

/// <summary>
/// The built program (src/bin/.../CloudServer.dll) started as a process on a fresh database and a free loopback
/// port, as `dotnet run --project src` starts it. Tests call it over HTTP through <see cref="Client"/>.
/// </summary>
public class ProgramFixture : IAsyncLifetime
{
    public const string SuperAdminEmail = "admin@cgym.test";
    public const string SuperAdminPassword = "Admin!2026pass";

    /// <summary>
    /// Disposed in DisposeAsync after the process is stopped.
    /// </summary>
    public Database Database { get; }

    /// <summary>
    /// The default fixture creates its own new database.
    /// </summary>
    public ProgramFixture() : this(new Database()) { }
    protected ProgramFixture(Database database) => Database = database;

    /// <summary>Another instance of the program on the same database.</summary>
    public sealed class Second(Database database) : ProgramFixture(database);
    public HttpClient Client { get; private set; } = null!;
    public Uri BaseAddress { get; private set; } = null!;
    private Process? _process;
    private readonly StringBuilder _output = new();

    /// <summary>
    /// Locked because the output handlers append from other threads.
    /// </summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>Settings beyond the ones every start needs (environment variable names).</summary>
    protected virtual IDictionary<string, string> Settings => new Dictionary<string, string>();

    /// <summary>
    /// Reads the build configuration from the test binary's folder, then walks up to the folder
    /// holding src/CloudServer.csproj. For .../bin/Debug/net10.0 it returns
    /// &lt;root&gt;/src/bin/Debug/net10.0.
    /// </summary>
    public static string ProgramDirectory
    {
        get
        {
            var dir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            var configuration = dir.Parent!.Name; // tests/.../bin/<Configuration>/net10.0
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "CloudServer.csproj"))) dir = dir.Parent;
            return Path.Combine(dir!.FullName, "src", "bin", configuration, "net10.0");
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, which is read and released for the server
    /// to take.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Runs "dotnet CloudServer.dll" plus args in the program folder. The given entries override
    /// inherited environment variables, and output is redirected so StartAsync can collect it.
    /// </summary>
    public static ProcessStartInfo Command(IDictionary<string, string> environment, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = ProgramDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(ProgramDirectory, "CloudServer.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        foreach (var (key, value) in environment) info.Environment[key] = value;
        return info;
    }

    /// <summary>
    /// Settings every start needs; StartAsync applies the subclass Settings afterwards, so those
    /// can override these.
    /// </summary>
    public Dictionary<string, string> Environment() => new()
    {
        ["ASPNETCORE_ENVIRONMENT"] = "Development",
        ["ConnectionStrings__C_str"] = Database.ConnectionString,
        ["CLOUD_JWT_SECRET"] = "test-secret-0123456789-0123456789-0123456789",
        ["Jwt__Issuer"] = "cgym-cloud",
        ["SuperAdmin__Email"] = SuperAdminEmail,
        ["SuperAdmin__Password"] = SuperAdminPassword,
    };

    public async Task StartAsync()
    {
        BaseAddress = new Uri($"http://127.0.0.1:{FreePort()}");
        var environment = Environment();
        // The server listens on the port chosen above.
        environment["ASPNETCORE_URLS"] = BaseAddress.ToString();
        foreach (var (key, value) in Settings) environment[key] = value;
        _process = Process.Start(Command(environment))!;
        // Both handlers are attached before the asynchronous reads begin, so no early output is
        // lost.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Client = new HttpClient { BaseAddress = BaseAddress };
        // Desktop instances get their secret as a default header on every request.
        if (environment.TryGetValue("Desktop__Secret", out var desktopKey)) Client.DefaultRequestHeaders.Add("X-CGYM-Desktop-Key", desktopKey);
        var deadline = DateTime.UtcNow.AddMinutes(2);
        while (DateTime.UtcNow < deadline)
        {
            // A process that exits early fails the start at once, with its collected output.
            if (_process.HasExited) throw new InvalidOperationException("The program stopped at start:\n" + Output);
            try
            {
                // Connection errors are expected while the server is still starting, so they are
                // swallowed and the loop retries every 250 ms.
                if ((await Client.GetAsync("/cloud-api/healthz")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(250);
        }
        throw new TimeoutException("The program did not become healthy:\n" + Output);
    }

    public async Task StopAsync()
    {
        // Kills the whole process tree; this is skipped when the process never started or has
        // already exited.
        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        Client?.Dispose();
    }

    public Task InitializeAsync() => StartAsync();

    public async Task DisposeAsync()
    {
        // The process is stopped before its database is disposed.
        await StopAsync();
        Database.Dispose();
    }
}

/// <summary>The program with the stand-ins of the outside hosts (stubs/) started before it and stopped after it.</summary>
public abstract class StubbedProgram : ProgramFixture, IAsyncLifetime
{
    public Stubs Stubs { get; private set; } = null!;

    /// <summary>The stand-ins' own settings (environment variable names).</summary>
    protected virtual IDictionary<string, string> StubSettings => new Dictionary<string, string>();

    /// <summary>
    /// Re-implements the interface so xUnit runs these methods. The stubs start first so the server
    /// can reach them once healthy.
    /// </summary>
    async Task IAsyncLifetime.InitializeAsync()
    {
        Stubs = await Stubs.Start(StubSettings);
        await StartAsync();
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        // Calls the base DisposeAsync, which stops the server and disposes the database, before
        // the stubs are shut down.
        await DisposeAsync();
        await Stubs.DisposeAsync();
    }
}

/// <summary>
/// A desktop instance (Desktop:Enabled) on its own fresh database (or the given one), verifying leases with the given key;
/// with a cloud address it replicates with that cloud instance.
/// </summary>
public sealed class DesktopFixture(string publicKeyPath, string stateDirectory, string? cloudUrl = null, string? secret = null,
    string? fingerprint = null, Database? database = null) : ProgramFixture(database ?? new Database())
{
    public string StateDirectory => stateDirectory;
    /// <summary>
    /// Unless given, 32 random bytes as uppercase hex; the fingerprint below uses lowercase hex.
    /// </summary>
    public string Secret { get; } = secret ?? Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    public string Fingerprint { get; } = fingerprint ?? Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Rebuilt on each read, but Secret and Fingerprint stay fixed for the instance.
    /// </summary>
    protected override IDictionary<string, string> Settings
    {
        get
        {
            var settings = new Dictionary<string, string>
            {
                ["Desktop__Enabled"] = "true",
                ["Desktop__PublicKeyPath"] = publicKeyPath,
                ["Desktop__StateDirectory"] = stateDirectory,
                ["Desktop__Secret"] = Secret,
                ["Desktop__Fingerprint"] = Fingerprint,
            };
            // Replication settings are added only when a cloud address is given.
            if (cloudUrl is not null) settings["Desktop__CloudUrl"] = cloudUrl;
            return settings;
        }
    }
}
