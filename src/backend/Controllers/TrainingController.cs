/*
 * Request records for trainers, session packages, payments, bookings and session status updates,
 * whose DataAnnotations attributes set the length, range and required limits that model validation
 * checks.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

public record TrainingTrainerDto(
    [Required, MaxLength(200)] string FullName,
    [MaxLength(32)] string? Phone,
    [MaxLength(200)] string? Specialty,
    [MaxLength(1000)] string? Notes,
    bool IsActive = true,
    Guid? UserId = null);
/// <summary>
/// Range with typeof(decimal) parses its string bounds as decimals, so Price and AmountPaid may
/// each be 0.
/// </summary>
public record TrainingPackageDto(
    Guid MemberId,
    Guid TrainerId,
    [Required, MaxLength(200)] string Name,
    [Range(1, 1000)] int TotalSessions,
    [Range(1, 365)] int ValidDays,
    [Range(typeof(decimal), "0", "1000000000")] decimal Price,
    [Range(typeof(decimal), "0", "1000000000")] decimal AmountPaid,
    [Required, MinLength(8), MaxLength(96)] string IdempotencyKey);
/// <summary>
/// The 0.01 lower bound makes a zero payment fail validation.
/// </summary>
public record TrainingPaymentDto(
    [Range(typeof(decimal), "0.01", "1000000000")] decimal Amount,
    [Required, MinLength(8), MaxLength(96)] string IdempotencyKey);
public record TrainingBookingDto(
    Guid PackageId,
    DateTime StartsAt,
    [Range(15, 240)] int DurationMinutes,
    [MaxLength(1000)] string? Notes,
    [Required, MinLength(8), MaxLength(96)] string IdempotencyKey);
/// <summary>
/// Rating may be null; a value outside 1 to 5 fails validation.
/// </summary>
public record TrainingSessionStatusDto(
    [Required] string Status,
    [Range(1, 5)] int? Rating,
    [MaxLength(1000)] string? Notes);
