/*
 * Lists trainers sorted by full name, each with workload and rating figures for the current gym.
 * The figures come from training packages, training sessions and class sessions, all filtered by
 * GymId and with soft-deleted rows left out.
 */
using System.Security.Cryptography;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.DTOs;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

public partial class TenantTrainingController : TenantBaseController
{
    [HttpGet("trainers")]
    public async Task<IActionResult> ListTrainers()
    {
        // Nested counts like these usually run as subqueries in one SQL query. A package counts as
        // active while EndsAt is at or after the current UTC time. Casting Rating to double? makes
        // AverageRating null when a trainer has no rated attended sessions, instead of failing.
        // For example, ratings 4 and 5 give 4.5.
        var rows = await Trainers.OrderBy(x => x.FullName).Select(x => new
        {
            x.Id, x.UserId, x.FullName, x.Phone, x.Specialty, x.Notes, x.IsActive,
            ActivePackages = Db.TenantTrainingPackages.Count(p => p.GymId == GymId && p.TrainerId == x.Id && !p.IsDeleted && p.EndsAt >= DateTime.UtcNow),
            SessionsCompleted = Db.TenantTrainingSessions.Count(s => s.GymId == GymId && s.TrainerId == x.Id && !s.IsDeleted && s.Status == "Attended"),
            UpcomingClasses = Db.TenantClassSessions.Count(c => c.GymId == GymId && c.TrainerId == (Guid?)x.Id && !c.IsDeleted && !c.IsCancelled && c.StartsAt >= DateTime.UtcNow),
            SessionsScheduled = Db.TenantTrainingSessions.Count(s => s.GymId == GymId && s.TrainerId == x.Id && !s.IsDeleted && s.Status == "Scheduled"),
            AverageRating = Db.TenantTrainingSessions.Where(s => s.GymId == GymId && s.TrainerId == x.Id && !s.IsDeleted && s.Status == "Attended" && s.Rating != null).Average(s => (double?)s.Rating),
        }).ToListAsync();
        return Ok(rows);
    }
}
