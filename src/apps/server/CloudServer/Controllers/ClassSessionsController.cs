/*
 * Record types holding session and booking fields, with data-annotation validation limits on the
 * session fields.
 */
using System;

namespace CloudServer.Controllers;

/// <summary>
/// Range bounds are inclusive, so a DurationMinutes of 1440 (a full day) passes. StartsAt,
/// TrainerId and BranchId have no validation attributes, and both ids default to null when omitted.
/// </summary>
public record ClassSessionUpsertDto(
    [param: System.ComponentModel.DataAnnotations.Required,
     System.ComponentModel.DataAnnotations.MaxLength(256)] string Title,
    [param: System.ComponentModel.DataAnnotations.MaxLength(256)] string TrainerName,
    DateTime StartsAt,
    [param: System.ComponentModel.DataAnnotations.Range(1, 1440)] int DurationMinutes,
    [param: System.ComponentModel.DataAnnotations.Range(1, 10_000)] int Capacity,
    [param: System.ComponentModel.DataAnnotations.MaxLength(256)] string Location,
    [param: System.ComponentModel.DataAnnotations.MaxLength(4000)] string Notes,
    Guid? TrainerId = null,
    Guid? BranchId = null);

/// <summary>
/// Carries only the member id.
/// </summary>
public record BookSessionDto(Guid MemberId);
