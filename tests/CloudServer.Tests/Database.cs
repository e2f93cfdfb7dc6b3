using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace CloudServer.Tests;

/// <summary>
/// A fresh, empty PostgreSQL database for one test class, dropped afterwards. The server comes from
/// CGYM_TEST_PG (an admin connection string; default: role cgym on localhost, as .ci/run creates it).
/// </summary>
public sealed class Database : IDisposable
{
    /// <summary>
    /// The connection needs the right to create and drop databases.
    /// </summary>
    public static readonly string Admin = Environment.GetEnvironmentVariable("CGYM_TEST_PG")
        ?? "Host=localhost;Username=cgym;Password=cgym;Database=postgres";

    /// <summary>
    /// The name is "cgym_test_" plus 12 hex digits of a new Guid, 22 characters in all. Each
    /// fixture therefore gets its own database.
    /// </summary>
    public string Name { get; } = "cgym_test_" + Guid.NewGuid().ToString("N")[..12];
    public string ConnectionString { get; }

    public Database() : this(null) { }

    /// <summary>A copy of <paramref name="template"/> (no one may be connected to it).</summary>
    public static Database CopyOf(Database template) => new(template);

    private Database(Database? template)
    {
        using (var conn = new NpgsqlConnection(Admin))
        {
            conn.Open();
            // PostgreSQL refuses a TEMPLATE copy while any session is connected to the template.
            using var cmd = new NpgsqlCommand($"CREATE DATABASE \"{Name}\"" + (template is null ? "" : $" TEMPLATE \"{template.Name}\""), conn);
            cmd.ExecuteNonQuery();
        }
        // Pooling is off, so no idle pooled connection keeps the database open when it is dropped
        // or copied.
        ConnectionString = new NpgsqlConnectionStringBuilder(Admin) { Database = Name, Pooling = false }.ConnectionString;
    }

    public CloudDb Context()
    {
        var cfg = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["DbSchema"] = "cloud" }).Build();
        var options = new DbContextOptionsBuilder<CloudDb>().UseNpgsql(ConnectionString).Options;
        return new CloudDb(options, cfg);
    }

    public void Dispose()
    {
        using var conn = new NpgsqlConnection(Admin);
        conn.Open();
        // IF EXISTS lets a second Dispose pass. The drop is tried up to 41 times, 500 ms apart
        // (about 20 s), before the privilege error is thrown.
        using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{Name}\" WITH (FORCE)", conn);
        // FORCE may not end an autovacuum worker on it (only a superuser may): that one soon ends by itself.
        for (var attempt = 0; ; attempt++)
            try { cmd.ExecuteNonQuery(); return; }
            catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.InsufficientPrivilege && attempt < 40) { Thread.Sleep(500); }
    }
}
