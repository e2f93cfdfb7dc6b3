/*
 * Follow-up and consent request records; annotations require notes and evidence and cap text
 * lengths.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

public record FollowUpDto(
    Guid RequestId,
    string? Cohort,
    string? Outcome,
    [Required][MaxLength(2000)] string Notes,
    DateTime? NextFollowUpAt);

/// <summary>
/// Only PhoneNumber may be omitted, defaulting to null.
/// </summary>
public record ConsentDto(
    bool WhatsAppOptIn,
    [Required][MaxLength(1000)] string Evidence,
    int Version,
    [MaxLength(32)] string? PhoneNumber = null);
