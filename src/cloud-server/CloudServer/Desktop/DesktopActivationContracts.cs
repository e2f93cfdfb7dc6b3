/*
 * Defines the JSON-facing shapes for desktop activation. The request's three required strings are
 * checked by data-annotation validation, and its device details and nonce are optional. The
 * response returns a license token, three timestamps and an entitlement snapshot.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CloudServer.Models.Dtos;

namespace CloudServer.Desktop;

public sealed record DesktopActivationRequest
{
    /// <summary>
    /// Required rejects empty strings by default, so leaving the empty default in place fails
    /// validation. StringLength caps each value at 200 characters.
    /// </summary>
    [Required]
    [StringLength(200)]
    public string Bundle { get; init; } = string.Empty;

    [Required]
    [StringLength(200)]
    public string CodeExe { get; init; } = string.Empty;

    [Required]
    [StringLength(200)]
    public string CodeDll { get; init; } = string.Empty;

    /// <summary>
    /// These optional fields have no length limit and stay null when the client omits them.
    /// </summary>
    public string? DeviceId { get; init; }
    public string? DeviceName { get; init; }
    public string? Platform { get; init; }
    public string? AppVersion { get; init; }
    public string? ActivationNonce { get; init; }
}

public sealed record DesktopActivationResponse
{
    public string LicenseToken { get; init; } = string.Empty;
    public DateTime ExpiresAt { get; init; }
    public DateTime VerifyBy { get; init; }
    public DateTime ServerTime { get; init; }
    public SubscriptionApiContracts.SubscriptionEntitlementSnapshotModel Entitlement { get; init; } = new();
}
