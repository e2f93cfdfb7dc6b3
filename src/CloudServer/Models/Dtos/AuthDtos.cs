/*
 * Request and response bodies for signing in and for managing a gym's owner-side users. A login
 * sends an email and a password, optionally with a second-factor code or a recovery code. It gets
 * back a token, the user's identity, role and scope, an optional gym and branch, and an expiry
 * time. Owner users are created from a request that carries a password and are read back through a
 * DTO that has no password field.
 */
namespace CloudServer.Models.Dtos;

public class LoginResponse
{
    public string Token { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    /// <summary>
    /// Both ids are nullable, so a login answer need not name a gym or a branch.
    /// </summary>
    public Guid? GymId { get; set; }
    public Guid? BranchId { get; set; }
    public DateTime ExpiresAt { get; set; }
}

public class LoginRequest
{
    /// <summary>
    /// These data-annotation attributes reject a missing or malformed email when model validation
    /// runs, before the request is handled.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DataAnnotations.EmailAddress]
    public string Email { get; set; } = string.Empty;
    [System.ComponentModel.DataAnnotations.Required]
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Both codes are optional strings. A login may carry either, both or neither, and this class
    /// does not decide which one applies.
    /// </summary>
    public string? TwoFactorCode { get; set; }
    public string? RecoveryCode { get; set; }
}

/// <summary>
/// Leaves the password out, so what is read back about an owner user never includes it.
/// </summary>
public class OwnerUserDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string Role { get; set; } = string.Empty;
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CreateOwnerUserRequest
{
    [System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DataAnnotations.EmailAddress]
    public string Email { get; set; } = string.Empty;
    [System.ComponentModel.DataAnnotations.Required]
    public string Password { get; set; } = string.Empty;
    [System.ComponentModel.DataAnnotations.Required]
    public string FullName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    [System.ComponentModel.DataAnnotations.Required]
    public string Role { get; set; } = string.Empty;
    /// <summary>
    /// The only optional fields are the phone number and the branch. A new user may belong to the
    /// whole gym rather than to one branch.
    /// </summary>
    public Guid? BranchId { get; set; }
}
