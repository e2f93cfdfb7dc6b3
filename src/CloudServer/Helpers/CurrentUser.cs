using System.Security.Claims;

namespace CloudServer.Helpers;

/// <summary>The signed-in caller of the current request, read from its claims.</summary>
public static class CurrentUser
{
    private static IHttpContextAccessor? _accessor;

    public static void Configure(IHttpContextAccessor accessor) => _accessor = accessor;

    private static ClaimsPrincipal? Principal => _accessor?.HttpContext?.User;

    private static string? Claim(params string[] types)
    {
        var user = Principal;
        if (user?.Identity?.IsAuthenticated != true) return null;
        foreach (var type in types)
        {
            var value = user.FindFirstValue(type);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return null;
    }

    private static Guid? GuidClaim(params string[] types) =>
        Guid.TryParse(Claim(types), out var id) ? id : null;

    public static Guid? GetUserId() => GuidClaim(ClaimTypes.NameIdentifier, "sub");
    public static Guid? GetGymId() => GuidClaim("gym_id");
    public static Guid? GetBranchId() => GuidClaim("branch_id");
    public static Guid? GetMemberId() => GuidClaim("member_id");
    public static string? GetRole() => Claim(ClaimTypes.Role, "role");
    public static string? GetScope() => Claim("scope");

    /// <summary>
    /// The branch a branch-bound staff member works in; null for gym-wide callers (owner,
    /// super admin, background work), who see every branch.
    /// </summary>
    public static Guid? OperatorBranch() =>
        GetRole() is "SuperAdmin" or "GymOwner" ? null : GetBranchId();
}
