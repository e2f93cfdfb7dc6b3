/*
 * Defines a check-in payload record and an abstract controller base that gives derived controllers
 * the database context and the caller's gym id.
 */
using CloudServer.Data;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Filters;
using CloudServer.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;


namespace CloudServer.Controllers;

public record CheckInDto(
    Guid MemberId,
    DateTime? CheckedInAt,
    string? Source,
    string? Notes,
    Guid? RequestId = null
);

[SubscriptionGuard]
public abstract class TenantBaseController : ControllerBase
{
    protected readonly CloudDb Db;
    protected TenantBaseController(CloudDb db) => Db = db;

    /// <summary>
    /// Uses CurrentUser's gym id when present; otherwise falls back to the X-Gym-Id header,
    /// throwing if the header is missing or not a valid Guid.
    /// </summary>
    protected Guid GymId =>
        CurrentUser.GetGymId()
        ?? (Request.Headers.TryGetValue("X-Gym-Id", out var v) && Guid.TryParse(v, out var g) ? g :
            throw new InvalidOperationException("Missing gym_id claim and no valid X-Gym-Id header"));
}
