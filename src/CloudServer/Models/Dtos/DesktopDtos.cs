namespace CloudServer.Models.Dtos;

// ── Desktop activation contracts ──

/// <summary>The subscription contracts the desktop activation answer refers to.</summary>
public static class SubscriptionApiContracts
{
    /// <summary>The gym's entitlement at activation (carried in <c>DesktopActivationResponse.Entitlement</c>).</summary>
    public sealed class SubscriptionEntitlementSnapshotModel { }
}
