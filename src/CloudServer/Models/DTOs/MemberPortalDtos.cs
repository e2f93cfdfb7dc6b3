namespace CloudServer.Models.DTOs;

// The member portal's request and answer bodies not declared beside their controllers (/cloud-api/member-portal).

/// <summary>A renewal the member starts from the portal: the plan by name, and whether it came from the QR observe page.</summary>
public class MemberRenewCheckoutDto
{
    public string PlanName { get; set; } = string.Empty;
    public bool QrObserveCancelled { get; set; }
}

/// <summary>An answer carrying one flag (e.g. a booking that was already cancelled).</summary>
public record FlagResponse<T>(T Value);

/// <summary>An answer carrying one message.</summary>
public record MessageResponse<T>(T Message);
