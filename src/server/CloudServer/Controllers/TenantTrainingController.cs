/*
 * Holds the shared query helpers for a gym's training endpoints. Trainers, packages and sessions
 * are limited to the current gym and to rows not marked deleted. A caller who is only a trainer is
 * further limited to their own active trainer record and what links to it.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.DTOs;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/tenant/training")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer,Trainer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public partial class TenantTrainingController : TenantBaseController
{
    private readonly ITenantPaymentService payments;
    private readonly IAuditService audit;
    public const string Managers = "SuperAdmin,GymOwner,BranchManager";
    public const string Operators = "SuperAdmin,GymOwner,BranchManager,Reception";
    public TenantTrainingController(CloudDb db, ITenantPaymentService payments, IAuditService audit) : base(db) { this.payments = payments; this.audit = audit; }
    /// <summary>
    /// Folds the 16-byte gym id into one 64-bit key by XORing its two halves. It then takes a
    /// PostgreSQL transaction-level advisory lock, which is held until the surrounding transaction
    /// ends.
    /// </summary>
    private Task Lock() { var b = GymId.ToByteArray(); return Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", BitConverter.ToInt64(b, 0) ^ BitConverter.ToInt64(b, 8)); }
    /// <summary>
    /// True for any Trainer lacking GymOwner, SuperAdmin and BranchManager, even if they also hold
    /// Reception or Accountant.
    /// </summary>
    private bool TrainerOnly => User.IsInRole("Trainer") && !User.IsInRole("GymOwner") && !User.IsInRole("SuperAdmin") && !User.IsInRole("BranchManager");
    /// <summary>
    /// Falls back to Guid.Empty when neither claim parses as a Guid.
    /// </summary>
    private Guid UserId => Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub"), out var id) ? id : Guid.Empty;
    private IQueryable<TenantTrainer> Trainers => Db.TenantTrainers.Where(x => x.GymId == GymId && !x.IsDeleted && (!TrainerOnly || (x.UserId == UserId && x.IsActive)));
    /// <summary>
    /// Reuses Trainers as a subquery, so trainer-only callers see only packages of their own
    /// trainer record.
    /// </summary>
    private IQueryable<TenantTrainingPackage> Packages => Db.TenantTrainingPackages.Where(x => x.GymId == GymId && !x.IsDeleted && (!TrainerOnly || Trainers.Any(t => t.Id == x.TrainerId)));
    private IQueryable<TenantTrainingSession> Sessions => Db.TenantTrainingSessions.Where(x => x.GymId == GymId && !x.IsDeleted && (!TrainerOnly || Trainers.Any(t => t.Id == x.TrainerId)));
    /// <summary>
    /// When several active memberships cover the whole start–end range, the one ending latest wins.
    /// </summary>
    private async Task<TenantMembership?> Membership(Guid member, DateTime start, DateTime end) => await Db.TenantMemberships.Where(x => x.GymId == GymId && x.MemberId == member && !x.IsDeleted && x.Status == "Active" && x.StartDate <= start && x.EndDate >= end).OrderByDescending(x => x.EndDate).FirstOrDefaultAsync();
}
