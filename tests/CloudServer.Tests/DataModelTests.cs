/*
 * Checks the database schema and its data-access rules against a live PostgreSQL database from the
 * shared fixture. The first test rolls all migrations back and forward again, seeding old-shape
 * rows midway. It then compares every mapped column and its nullability in the model with
 * information_schema. The second test seeds one gym with two branches and one member in each, then
 * signs in under different roles through the static CurrentUser and checks what queries return.
 * Each test starts from a fully migrated schema because the constructor migrates first, and
 * CurrentUser is reset afterwards since every context shares it.
 */
using System.Security.Claims;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql;
using Xunit;

namespace CloudServer.Tests;

public class DataModelTests : IClassFixture<Database>
{
    private readonly Database _database;

    /// <summary>
    /// xUnit builds a new instance for each test, so the schema is brought to the latest migration
    /// before each one, including after the migration test has rolled it back.
    /// </summary>
    public DataModelTests(Database database)
    {
        _database = database;
        using var db = database.Context();
        db.Database.Migrate();
    }

    [Fact]
    public void EveryMigrationGivesExactlyTheModel()
    {
        using var db = _database.Context();
        // Every migration rolls back to an empty schema, and an upgrade keeps the filled tables' rows: a gym's access
        // pricing, and two memberships with access to one branch.
        var migrator = db.GetService<IMigrator>();
        migrator.Migrate("0");
        // Stopping here means the rows below are written in the shape that the later migrations
        // must carry forward.
        migrator.Migrate("20261107000000_TenantMemberStablePaging");
        db.Database.ExecuteSqlRaw("""
            SET search_path = cloud;
            INSERT INTO "Gyms" ("Id", "Name", "GymType", "IsActive", "IsDeleted", "CreatedAt") VALUES ('00000000-0000-0000-0000-000000000001', 'Old', 0, true, false, now());
            INSERT INTO "GymBranches" ("Id", "GymId", "Name", "IsActive", "IsDeleted", "CreatedAt") VALUES ('00000000-0000-0000-0000-000000000002', '00000000-0000-0000-0000-000000000001', 'Main', true, false, now());
            INSERT INTO "GymAccessPricings" ("Id", "GymId") VALUES (gen_random_uuid(), '00000000-0000-0000-0000-000000000001');
            INSERT INTO "TenantGymMembers" ("Id", "GymId", "FullName") VALUES ('00000000-0000-0000-0000-000000000003', '00000000-0000-0000-0000-000000000001', 'Member');
            INSERT INTO "TenantMemberships" ("Id", "GymId", "MemberId", "PlanId", "StartDate", "EndDate")
                SELECT id, '00000000-0000-0000-0000-000000000001', '00000000-0000-0000-0000-000000000003', gen_random_uuid(), now(), now() + interval '30 days'
                FROM unnest(ARRAY['00000000-0000-0000-0000-000000000004', '00000000-0000-0000-0000-000000000005']::uuid[]) AS id;
            INSERT INTO "TenantMembershipAccessBranches" ("MembershipId", "GymId", "BranchId")
                SELECT "Id", "GymId", '00000000-0000-0000-0000-000000000002' FROM "TenantMemberships";
            """);
        db.Database.Migrate();
        var pricing = db.GymAccessPricings.Single();
        // The seeded pricing row set only Id and GymId, so these values, 24 hours and active, must
        // come from column defaults or the later migrations.
        Assert.Equal((24, true), (pricing.DayPassValidHours, pricing.IsActive));
        // The insert gave each of the two memberships one access row for branch Main, so a count
        // of 2 means no row was dropped or duplicated.
        Assert.Equal(2, db.TenantMembershipAccessBranches.Count());
        Assert.Empty(db.Database.GetPendingMigrations());
        // Confirms that the applied migrations, the model snapshot and the current model agree.
        Assert.False(db.Database.HasPendingModelChanges());

        // Every table and column of the model stands in the database with the model's nullability, and no other.
        // (Tables the model does not map, such as the desktop receipt ranges kept by raw SQL, are not compared.)
        var expected = new SortedSet<string>();
        var tables = new HashSet<string>();
        foreach (var entity in db.Model.GetEntityTypes())
        {
            var table = entity.GetTableName();
            if (table is null) continue;
            tables.Add(table);
            // Column names and nullability are asked for this specific table, since one property
            // can map differently across tables.
            var store = Microsoft.EntityFrameworkCore.Metadata.StoreObjectIdentifier.Table(table, entity.GetSchema());
            foreach (var property in entity.GetProperties())
                if (property.GetColumnName(store) is { } column)
                    expected.Add($"{table}.{column} {(property.IsColumnNullable(store) ? "null" : "not null")}");
        }
        var actual = new SortedSet<string>();
        using var conn = new NpgsqlConnection(_database.ConnectionString);
        conn.Open();
        using var cmd = new NpgsqlCommand(
            "SELECT table_name, column_name, is_nullable FROM information_schema.columns WHERE table_schema = 'cloud' " +
            "AND table_name <> '__EFMigrationsHistory'", conn);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            if (tables.Contains(reader.GetString(0)))
                actual.Add($"{reader.GetString(0)}.{reader.GetString(1)} {(reader.GetString(2) == "YES" ? "null" : "not null")}");
        // Sorted sets make any mismatch show as an ordered difference, whether a column is missing
        // or extra.
        Assert.Equal(expected, actual);
    }

    [Fact]
    public async Task OperatorBranchSeesOnlyItsBranchMembers()
    {
        Guid gymId, branchA, branchB;
        await using (var db = _database.Context())
        {
            var gym = new Gym { Name = "Filter Gym" };
            var a = new GymBranch { Gym = gym, Name = "A" };
            var b = new GymBranch { Gym = gym, Name = "B" };
            // The branches reach the gym through the Gym navigation, and the ids read below are
            // set once the entities are added.
            db.AddRange(gym, a, b);
            db.TenantMembers.AddRange(
                new TenantGymMember { GymId = gym.Id, BranchId = a.Id, FullName = "In A" },
                new TenantGymMember { GymId = gym.Id, BranchId = b.Id, FullName = "In B" });
            await db.SaveChangesAsync();
            (gymId, branchA, branchB) = (gym.Id, a.Id, b.Id);
        }

        try
        {
            SignIn("BranchManager", branchA);
            await using (var db = _database.Context())
            {
                // The query names no branch, so the single result shows that the context itself
                // limits BranchManager to the branch_id claim.
                var names = await db.TenantMembers.Where(m => m.GymId == gymId).Select(m => m.FullName).ToListAsync();
                Assert.Equal(["In A"], names);
            }

            SignIn("GymOwner", branchB);
            await using (var db = _database.Context())
                Assert.Equal(2, await db.TenantMembers.CountAsync(m => m.GymId == gymId));
        }
        finally
        {
            // CurrentUser is static, so it is reset to an accessor with no HttpContext; otherwise
            // later contexts would still see this user.
            CurrentUser.Configure(new HttpContextAccessor());
        }
    }

    /// <summary>
    /// Signs in with a random user id, the role and the branch_id claim; giving the identity an
    /// authentication type marks it as authenticated.
    /// </summary>
    private static void SignIn(string role, Guid branch) =>
        CurrentUser.Configure(new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(
                [
                    new Claim(ClaimTypes.NameIdentifier, Guid.NewGuid().ToString()),
                    new Claim(ClaimTypes.Role, role),
                    new Claim("branch_id", branch.ToString()),
                ], "test")),
            },
        });
}
