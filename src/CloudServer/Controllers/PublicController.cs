/*
 * Serves the anonymous endpoints a client uses before it has credentials: self-service gym
 * registration, gym-code lookup and the public plan catalog. Registration first validates the
 * requested plan. It then works inside one database transaction, creating the gym with a freshly
 * generated code, the owner account through UserManager, the GymOwner role if it is missing, and a
 * pending-payment subscription, and commits after a single save. The lookup and the catalog are
 * read-only queries that skip soft-deleted rows and project to small response shapes.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Models.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Npgsql;

namespace CloudServer.Controllers;

/// <summary>
/// Public endpoints — no authentication, no bearer token, no api-key, no tenant header required.
/// Every endpoint in this controller must stay accessible without credentials.
/// </summary>
[ApiController]
[Route("cloud-api/public")]
[AllowAnonymous]
[SwaggerGroup("public")]
public class PublicController : ControllerBase
{
    private readonly CloudDb _db;
    private readonly UserManager<CloudUser> _users;
    private readonly RoleManager<CloudRole> _roles;
    private readonly IConfiguration _cfg;
    private readonly IHostEnvironment _environment;

    public PublicController(CloudDb db, UserManager<CloudUser> users, RoleManager<CloudRole> roles,
        IConfiguration cfg, IHostEnvironment environment)
    {
        _db = db;
        _users = users;
        _roles = roles;
        _cfg = cfg;
        _environment = environment;
    }

    /// <summary>Self-service signup: gym + pending subscription + owner user. Called from the registration form.</summary>
    [HttpPost("register-gym")]
    public async Task<IActionResult> RegisterGym([FromBody] RegisterGymRequest req, CancellationToken ct = default)
    {
        // The code is normalized before any comparison, so the guard below and the plan lookup
        // both see the same form of the requested code.
        var planCode = SubscriptionPlanCodes.Normalize(req.PlanCode);
        // Trial and Enterprise are refused before any database work. The error tells the caller to
        // pick a self-service plan instead.
        if (planCode is "trial" or SubscriptionPlanCodes.Enterprise)
        {
            return BadRequest(ApiResponse<object>.Fail(
                "Enterprise is sales-led and requires billing approval. Choose Starter or Professional, or use a manager-issued trial link.",
                400));
        }

        // Only an active plan that is not soft-deleted qualifies. The error below echoes the
        // caller's original PlanCode rather than the normalized one.
        var plan = await _db.SubscriptionPlans.FirstOrDefaultAsync(
            p => p.Code == planCode && p.IsActive && !p.IsDeleted, ct);
        if (plan is null)
        {
            return BadRequest(ApiResponse<object>.Fail(
                $"Invalid or inactive subscription plan: '{req.PlanCode}'", 400));
        }
        // This second guard checks the stored plan's own code against the Trial constant. It still
        // blocks a trial plan even though the literal check above has already run.
        if (plan.Code == SubscriptionPlanCodes.Trial)
        {
            return BadRequest(ApiResponse<object>.Fail(
                "Trial gyms are issued by managers through the trial invite flow.", 400));
        }

        // Gym, owner and subscription are written under this transaction. If anything throws
        // before CommitAsync, disposing the uncommitted EF Core transaction rolls it back, so a
        // half-registered gym is not left behind.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // The Id is assigned in code, not by the database. That lets the owner and the
        // subscription reference gym.Id before anything is saved.
        var gym = new Gym
        {
            Id = Guid.NewGuid(),
            Name = req.GymName,
            GymCode = await GenerateUniqueGymCode(ct),
            Country = req.Country,
            City = req.City,
            Address = req.Address,
            OwnerName = req.OwnerName,
            ContactPhone = req.Phone,
            ContactEmail = req.Email,
            IsActive = true,
            RegistrationSource = "self",
        };
        _db.Gyms.Add(gym);

        // One timestamp feeds CreatedAt, StartsAt and EndsAt, so they agree exactly. EndsAt is one
        // calendar year later whatever BillingCycle was requested.
        var now = DateTime.UtcNow;
        var periodEnd = now.AddYears(1);

        // The owner is tied to the new gym with no branch and starts with an unconfirmed email.
        // With no Email, UserName falls back to "owner" plus 32 hex digits plus "@local",
        // lowercased.
        var owner = new CloudUser
        {
            Id = Guid.NewGuid(),
            UserName = (req.Email ?? $"owner{Guid.NewGuid():N}@local").ToLowerInvariant(),
            NormalizedUserName = (req.Email ?? string.Empty).ToUpperInvariant(),
            Email = req.Email,
            NormalizedEmail = (req.Email ?? string.Empty).ToUpperInvariant(),
            EmailConfirmed = false,
            FullName = req.OwnerName,
            Role = CloudRoles.GymOwner,
            Scope = "gym_owner",
            GymId = gym.Id,
            BranchId = null,
            IsActive = true,
            AccountStatus = AccountStatus.Active,
            CreatedAt = now,
        };

        // UserManager validates the password and account here. On failure the transaction is
        // rolled back explicitly and the error descriptions are joined: two errors "A" and "B"
        // become "Failed to create owner user: A; B".
        var createOwnerResult = await _users.CreateAsync(owner, req.Password);
        if (!createOwnerResult.Succeeded)
        {
            await tx.RollbackAsync(ct);
            var errors = string.Join("; ", createOwnerResult.Errors.Select(e => e.Description));
            return BadRequest(ApiResponse<object>.Fail($"Failed to create owner user: {errors}", 400));
        }

        // The GymOwner role is created on demand the first time it is missing, so AddToRoleAsync
        // has a role to attach the owner to.
        if (!await _roles.RoleExistsAsync(CloudRoles.GymOwner))
            await _roles.CreateAsync(new CloudRole { Name = CloudRoles.GymOwner, NormalizedName = "GYMOWNER" });
        await _users.AddToRoleAsync(owner, CloudRoles.GymOwner);

        // The subscription starts inactive in PendingPayment, with both status fields set the
        // same, so it grants nothing until payment. Currency comes from the plan. Tax is Inclusive
        // at 0 basis points, and AutoRenew is on only for the Annual cycle.
        var sub = new Subscription
        {
            Id = Guid.NewGuid(),
            GymId = gym.Id,
            PlanId = plan.Id,
            StartsAt = now,
            EndsAt = periodEnd,
            Status = SubscriptionStatus.PendingPayment,
            SubscriptionStatus = SubscriptionStatus.PendingPayment,
            BillingCycle = req.BillingCycle,
            IsActive = false,
            Currency = plan.Currency,
            TaxMode = "Inclusive",
            TaxRateBasisPoints = 0,
            AutoRenew = req.BillingCycle == BillingCycles.Annual,
            CreatedAt = now,
        };
        _db.Subscriptions.Add(sub);

        // A single save writes the gym and the subscription, then the commit makes every row
        // created in this request durable together.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        object? trialData = null;
        if (string.Equals(plan.Code, SubscriptionPlanCodes.Trial, StringComparison.OrdinalIgnoreCase))
        {
            var operationalTrialStart = now;
            var operationalTrialEnd = operationalTrialStart.AddDays(SubscriptionPolicy.TrialOperationalDays);
            await _users.UpdateSecurityStampAsync(owner);
            trialData = new
            {
                planCode = plan.Code,
                activated = true,
                alreadyActive = false,
                accessStatus = SubscriptionAccessStatuses.Trial,
                trialDays = SubscriptionPolicy.TrialOperationalDays,
                credentialsAreSoleAccessState = true,
                operationalTrial = new
                {
                    startsAtUtc = operationalTrialStart.ToString("o"),
                    endsAtUtc = operationalTrialEnd.ToString("o"),
                    basis = "signup",
                    accessStatus = SubscriptionAccessStatuses.Trial,
                    fourteenDayPolicy = "14-day country Free Trial from signup",
                },
            };
        }

        // The response gives the client its ids, the generated gym code, and the plan's
        // installation, device and branch limits. subscriptionConfirmed is false because payment
        // is still pending. musclesLock is the normalized request value echoed back.
        return Ok(ApiResponse<object>.Success(new
        {
            subscriptionId = sub.Id,
            planCode = plan.Code,
            subscriptionStatus = sub.SubscriptionStatus,
            gymId = gym.Id,
            gymCode = gym.GymCode,
            userId = owner.Id,
            subscriptionConfirmed = false,
            licenseLimits = new
            {
                maxInstallations = plan.MaxInstallations,
                maxDevices = plan.MaxDevices,
                maxBranches = plan.MaxBranches,
            },
            musclesLock = MusclesClientLock.Normalize(req.MusclesClientLock),
            trial = trialData,
        }));
    }

    /// <summary>
    /// Pre-launch: validates a gym code before a client authenticates.
    /// </summary>
    [HttpGet("gym-by-code/{code}")]
    public async Task<IActionResult> GymByCode(string code, CancellationToken ct = default)
    {
        // This is a read-only, untracked query. The input is uppercased because generated codes
        // contain only capitals and digits, so a lowercase code typed by a user still matches.
        // Soft-deleted gyms are treated as not found.
        var gym = await _db.Gyms
            .AsNoTracking()
            .Where(g => !g.IsDeleted && g.GymCode == code.ToUpper())
            .Select(g => new { g.Id, g.Name, g.GymCode, g.City })
            .FirstOrDefaultAsync(ct);
        if (gym is null)
            return NotFound(ApiResponse<object>.Fail("رمز النادي غير موجود", 404));

        return Ok(ApiResponse<object>.Success(
            new { gym.Id, gym.Name, gym.GymCode, gym.City }));
    }

    /// <summary>Public plan catalog for the registration screen.</summary>
    [HttpGet("plans")]
    public async Task<IActionResult> ListPlans(CancellationToken ct = default)
    {
        // The catalog leaves out inactive, deleted and "trial" plans, sorts by AnnualPrice with
        // the cheapest first, and projects to PublicPlanDto inside the query, so only those
        // columns are read.
        var plans = await _db.SubscriptionPlans
            .Where(p => p.IsActive && !p.IsDeleted && p.Code != "trial")
            .OrderBy(p => p.AnnualPrice)
            .Select(p => new PublicPlanDto
            {
                Id = p.Id,
                Code = p.Code,
                Name = p.Name,
                Description = p.Description,
                AnnualPrice = p.AnnualPrice,
                Currency = p.Currency,
                MaxBranches = p.MaxBranches,
                MaxInstallations = p.MaxInstallations,
                MaxMembers = p.MaxMembers,
                MaxDevices = p.MaxDevices,
                MaxOwnerUsers = p.MaxOwnerUsers,
                FeatureFlagsJson = p.FeatureFlagsJson,
            })
            .ToListAsync(ct);

        // The list is returned bare, not wrapped in ApiResponse as the other endpoints here are,
        // so clients read it as a plain JSON array.
        return Ok(plans);
    }

    private static bool IsGymCodeConflict(DbUpdateException ex)
    {
        if (ex.InnerException is PostgresException pg && pg.SqlState == "23505")
        {
            var constraint = (pg.ConstraintName ?? string.Empty)
                             + (pg.Detail ?? string.Empty)
                             + (pg.TableName ?? string.Empty);
            return constraint.Contains("GymCode", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private static bool IsDuplicateUserConflict(DbUpdateException ex)
    {
        if (ex.InnerException is PostgresException pg && pg.SqlState == "23505")
        {
            var constraint = (pg.ConstraintName ?? string.Empty) + (pg.TableName ?? string.Empty);
            return constraint.Contains("UserName", StringComparison.OrdinalIgnoreCase)
                   || constraint.Contains("Email", StringComparison.OrdinalIgnoreCase)
                   || constraint.Contains("AspNetUsers", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Codes are 6 characters drawn from a 32-symbol alphabet without I, O, 0 or 1, giving 32^6 =
    /// 1,073,741,824 possibilities. Each candidate is checked against the Gyms table, and up to 20
    /// attempts are made before giving up.
    /// </summary>
    private async Task<string> GenerateUniqueGymCode(CancellationToken ct)
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Random.Shared is a thread-safe shared instance, so concurrent requests can draw from it
        // without creating their own generators.
        var rng = Random.Shared;
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var code = new string(Enumerable.Range(0, 6)
                .Select(_ => chars[rng.Next(chars.Length)]).ToArray());
            if (!await _db.Gyms.AnyAsync(g => g.GymCode == code, ct)) return code;
        }
        throw new InvalidOperationException("Could not generate a unique gym code after 20 attempts.");
    }
}
