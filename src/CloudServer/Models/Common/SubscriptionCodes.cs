namespace CloudServer.Models.Common;

/// <summary>The plan codes the self-registration flow knows (the seeded catalog: basic, professional, enterprise).</summary>
public static class SubscriptionPlanCodes
{
    public const string Trial = "trial";
    public const string Enterprise = "enterprise";

    public static string Normalize(string? code) => (code ?? string.Empty).Trim().ToLowerInvariant();
}

public static class BillingCycles
{
    public const string Annual = "Annual";
}

public static class SubscriptionPolicy
{
    /// <summary>Days of the free operational trial, counted from signup.</summary>
    public const int TrialOperationalDays = 14;
}

public static class SubscriptionAccessStatuses
{
    public const string Trial = "Trial";
}

/// <summary>The client lock a registration may ask for on the Muscles app; echoed back trimmed, or null.</summary>
public static class MusclesClientLock
{
    public static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
