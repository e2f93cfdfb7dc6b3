/*
 * Holds messaging API settings: the version and account identifiers are required and
 * length-capped, while the access token is only capped.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

public record WhatsAppConfigurationDto(
    [Required][MaxLength(16)] string ApiVersion,
    [Required][MaxLength(32)] string BusinessAccountId,
    [Required][MaxLength(32)] string PhoneNumberId,
    [MaxLength(4096)] string AccessToken,
    int Version);
