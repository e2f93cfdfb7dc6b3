/*
 * Gathers a member's training data in one read-only response by running three queries in sequence:
 * workout programs, training packages and training sessions. Each query is filtered by the Gym and
 * Member values and skips soft-deleted rows, and all three lists come back together as one object.
 */
using System.Security.Claims;
using CloudServer.Data;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// Member-facing read API for the training portal (<c>/cloud-api/member-portal</c>).
/// Returns only the signed-in member's workout programs, training packages and training sessions.
/// </summary>
public sealed partial class TenantMemberPortalController : ControllerBase
{
    [HttpGet("overview")]
    public async Task<IActionResult> GetOverview()
    {
        // Only active programs are returned, newest first, capped at 20.
        var programs = await _db.TenantWorkoutPrograms.AsNoTracking()
            .Where(p => p.GymId == Gym && p.MemberId == Member && !p.IsDeleted && p.IsActive)
            .OrderByDescending(p => p.CreatedAt)
            .Take(20)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.Goal,
                p.Level,
                p.DurationWeeks,
                p.DaysJson,
            })
            .ToListAsync();

        // Packages are ordered by end date, so the latest-ending come first; Currency is a fixed
        // literal and is not read from the row.
        var packages = await _db.TenantTrainingPackages.AsNoTracking()
            .Where(p => p.GymId == Gym && p.MemberId == Member && !p.IsDeleted)
            .OrderByDescending(p => p.EndsAt)
            .Take(20)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.TotalSessions,
                p.StartsAt,
                p.EndsAt,
                p.Price,
                p.AmountPaid,
                Currency = "IQD",
            })
            .ToListAsync();

        // The trainer name comes from a correlated subquery in the projection. It is null when the
        // trainer is missing, deleted or belongs to another gym.
        var sessions = await _db.TenantTrainingSessions.AsNoTracking()
            .Where(t => t.GymId == Gym && t.MemberId == Member && !t.IsDeleted)
            .OrderByDescending(t => t.StartsAt)
            .Take(50)
            .Select(t => new
            {
                t.Id,
                t.StartsAt,
                t.EndsAt,
                t.Status,
                t.Rating,
                TrainerName = _db.TenantTrainers
                    .Where(r => r.GymId == Gym && r.Id == t.TrainerId && !r.IsDeleted)
                    .Select(r => r.FullName)
                    .FirstOrDefault(),
            })
            .ToListAsync();

        // Empty results return empty lists rather than a not-found response.
        return Ok(new { programs, packages, sessions });
    }
}
