using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace CloudServer.Data
{
    /// <summary>
    /// Design-time-only factory. Lets the EF **tools** (`dotnet ef
    /// dbcontext scaffold` / `script` / `migrations add`) construct
    /// `CloudDb` without booting the full app's DI container (which
    /// requires a populated connection string, JWT secret, etc).
    /// Reads the connection string from the env var the runtime uses,
    /// then sets the schema so any scaffolded artifact lines up with
    /// what the application expects at runtime.
    /// </summary>
    public class CloudDbDesignTimeFactory : IDesignTimeDbContextFactory<CloudDb>
    {
        public CloudDb CreateDbContext(string[] args)
        {
            // CloudDb reads its schema from configuration, so "cloud" is supplied here to match
            // runtime.
            var cfg = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?>
                {
                    ["DbSchema"] = "cloud",
                })
                .Build();

            // The double underscore maps to ConnectionStrings:C_str, as in runtime configuration.
            // The fallback lets commands that never connect, such as migrations add, still build
            // the context.
            var cs = System.Environment.GetEnvironmentVariable("ConnectionStrings__C_str")
                  ?? "Host=localhost;Database=cgym_design;Username=design;Password=design";

            var options = new DbContextOptionsBuilder<CloudDb>()
                .UseNpgsql(cs)
                .Options;

            return new CloudDb(options, cfg);
        }
    }
}
