namespace CloudServer.Models.Entities;

/// <summary>The Identity roles the cloud seeds and its [Authorize] guards name.</summary>
public static class CloudRoles
{
    public const string SuperAdmin = "SuperAdmin";
    public const string GymOwner = "GymOwner";
    public const string BranchManager = "BranchManager";
    public const string Accountant = "Accountant";
    public const string Reception = "Reception";
    public const string Viewer = "Viewer";
    public const string Trainer = "Trainer";

    /// <summary>Roles a gym's own users hold (assignable inside one gym).</summary>
    public static readonly string[] GymScoped = [GymOwner, BranchManager, Accountant, Reception, Viewer, Trainer];

    /// <summary>Every role, the platform's first.</summary>
    public static readonly string[] All = [SuperAdmin, .. GymScoped];
}
