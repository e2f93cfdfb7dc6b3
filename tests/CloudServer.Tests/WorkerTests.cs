using Xunit;

namespace CloudServer.Tests;

/// <summary>The program with every cloud worker on (messaging sending enabled), on an empty database.</summary>
public sealed class WorkersFixture : ProgramFixture
{
    protected override IDictionary<string, string> Settings => new Dictionary<string, string> { ["WhatsApp__EnableSending"] = "true" };
}

/// <summary>
/// xUnit shares one program instance across all tests in this class.
/// </summary>
public class WorkerTests : IClassFixture<WorkersFixture>
{
    private readonly WorkersFixture _program;
    public WorkerTests(WorkersFixture program) => _program = program;

    [Fact]
    public async Task WorkersRunTheirLoopsWithoutError()
    {
        // First passes: the cAccess tenant worker at 10 s (then every 5 s), recurring expenses at 20 s, messaging at 30 s.
        await Task.Delay(TimeSpan.FromSeconds(36));
        Assert.True((await _program.Client.GetAsync("/cloud-api/healthz")).IsSuccessStatusCode);
        // A failed worker pass need not break the health check, so the captured output is searched
        // as well.
        Assert.DoesNotContain("polling failed", _program.Output);
        Assert.DoesNotContain("pass failed", _program.Output);
    }
}
