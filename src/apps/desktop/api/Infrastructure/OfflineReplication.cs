/*
 * Creates or updates the desktop-supplied staff users for one installation's gym, all inside one
 * transaction. The batch is checked up front. A per-gym advisory lock then runs concurrent uploads
 * one at a time while each row resolves its branch, upserts the user and replaces its roles. Rows
 * are saved one by one but committed only at the end, so any rejection discards the whole batch.
 */
using System.Linq;
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Desktop;

public static class OfflineStaff
{
    public static async Task Apply(
        CloudDb db,
        Installation installation,
        List<OfflineStaffMember> staff,
        CancellationToken ct)
    {
        // Rejects the batch with 400 before any database work if it has more than 100 rows, a
        // repeated or empty Id, a name outside 1–200 characters, or a role outside the gym-scoped
        // set.
        if (staff.Count > 100
            || staff.Select(x => x.Id).Distinct().Count() != staff.Count
            || staff.Any(x => x.Id == Guid.Empty || x.FullName.Length is < 1 or > 200 || !CloudRoles.GymScoped.Contains(x.Role)))
            throw new OfflineRequestException(400, "Invalid offline staff metadata", "offline_request_rejected");
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // This is a transaction-scoped lock keyed on a hash of the gym Id, so two staff uploads
        // for the same gym run one after the other; it is released at commit or rollback.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"offline-staff:" + installation.GymId}))",
            ct);

        foreach (var row in staff)
        {
            var branch = row.BranchId;
            // A branch that is missing or deleted for this gym is set to null, but a branch owned
            // by another gym rejects the batch with 403.
            if (branch.HasValue
                && !await db.GymBranches.AnyAsync(
                    b => b.Id == branch
                         && b.GymId == installation.GymId
                         && !b.IsDeleted,
                    ct))
            {
                if (await db.GymBranches.AnyAsync(b => b.Id == branch && b.GymId != installation.GymId, ct))
                    throw new OfflineRequestException(403, "Offline staff branch belongs to another tenant", "offline_request_rejected");
                branch = null;
            }
            var user = await db.Users.SingleOrDefaultAsync(u => u.Id == row.Id, ct);
            if (user is not null)
            {
                if (user.GymId != installation.GymId || user.Scope != "gym_owner")
                    throw new OfflineRequestException(403, "Staff identity belongs to another tenant", "offline_request_rejected");
                // Users that already have a password are skipped entirely, including their role
                // assignment.
                if (user.PasswordHash is not null) continue;
                user.FullName = row.FullName;
                user.BranchId = branch;
            }
            else
            {
                var id = row.Id;
                // Builds a placeholder user name from the Id in 32-hex-digit form; the new account
                // starts inactive with no password.
                var name = "desktop-" + id.ToString("N");
                user = new CloudUser
                {
                    Id = row.Id, GymId = installation.GymId, FullName = row.FullName,
                    UserName = name,
                    NormalizedUserName = name.ToUpperInvariant(), IsActive = false,
                    Scope = "gym_owner", BranchId = branch,
                    SecurityStamp = Guid.NewGuid().ToString("N"),
                    ConcurrencyStamp = Guid.NewGuid().ToString("N")
                };
                db.Users.Add(user);
            }
            // SingleAsync throws if no role has this name; the user's existing roles are then
            // replaced by exactly this one.
            var role = await db.Roles.SingleAsync(r => r.Name == row.Role, ct);
            var existingRoles = await db.UserRoles.Where(ur => ur.UserId == row.Id).ToListAsync(ct);
            db.UserRoles.RemoveRange(existingRoles);
            db.UserRoles.Add(new Microsoft.AspNetCore.Identity.IdentityUserRole<Guid>
            { UserId = row.Id, RoleId = role.Id });
            await db.SaveChangesAsync(ct);
        }
        await tx.CommitAsync(ct);
    }
}
