/*
 * Carries a support ticket request whose required subject and body are length-limited.
 */
using CloudServer.Services;
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

/// <summary>
/// Category and Priority carry no validation attributes.
/// </summary>
public record SupportTicketDto(Guid RequestId, [Required][MaxLength(200)] string Subject, [Required][MaxLength(4000)] string Body, string? Category, string? Priority);
