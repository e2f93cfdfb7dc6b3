/*
 * Builds training-session response shapes and exposes trainer create and update endpoints that
 * share one save path. SessionView adds member, trainer and package names through per-row lookups,
 * and the detail helpers wrap a view in SingleAsync.
 */
using CloudServer.Data;
using CloudServer.Models.DTOs;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

public partial class TenantTrainingController : TenantBaseController
{
    /// <summary>
    /// Each name lookup also matches GymId, so an id that points at another gym's record gives a
    /// null name; no match also gives null.
    /// </summary>
    IQueryable<object> SessionView(IQueryable<TenantTrainingSession> q)
        => q.Select(x => new
        {
            x.Id,
            x.PackageId,
            x.MemberId,
            MemberName = Db.TenantMembers.Where(m => m.Id == x.MemberId && m.GymId == GymId).Select(m => m.FullName).FirstOrDefault(),
            x.TrainerId,
            TrainerName = Db.TenantTrainers.Where(t => t.Id == x.TrainerId && t.GymId == GymId).Select(t => t.FullName).FirstOrDefault(),
            PackageName = Db.TenantTrainingPackages.Where(p => p.Id == x.PackageId && p.GymId == GymId).Select(p => p.Name).FirstOrDefault(),
            x.MembershipId,
            x.StartsAt,
            x.EndsAt,
            x.Status,
            x.Rating,
            x.Notes,
            x.CompletedAt
        });

    /// <summary>
    /// SingleAsync throws when zero or several packages match the id.
    /// </summary>
    async Task<IActionResult> PackageDetail(Guid id)
        => Ok(await PackageView(Packages.Where(x => x.Id == id)).SingleAsync());

    async Task<IActionResult> SessionDetail(Guid id)
        => Ok(await SessionView(Sessions.Where(x => x.Id == id)).SingleAsync());

    /// <summary>
    /// Passing null as the id marks this as a create in SaveTrainer.
    /// </summary>
    [HttpPost("trainers")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
    public Task<IActionResult> CreateTrainer(TrainingTrainerDto d) => SaveTrainer(null, d);

    /// <summary>
    /// The route id is handed to SaveTrainer, which marks the call as an update.
    /// </summary>
    [HttpPut("trainers/{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
    public Task<IActionResult> UpdateTrainer(Guid id, TrainingTrainerDto d) => SaveTrainer(id, d);
}
