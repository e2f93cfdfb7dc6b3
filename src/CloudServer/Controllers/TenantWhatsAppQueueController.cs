/*
 * Describes one queued message request; the phone number is required and limited to 32 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

public record QueueMessageDto(
    Guid RequestId,
    Guid MemberId,
    Guid TemplateId,
    string[] Parameters,
    int ConsentVersion,
    [Required][MaxLength(32)] string PhoneNumber);
