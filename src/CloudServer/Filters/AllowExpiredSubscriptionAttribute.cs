namespace CloudServer.Filters;

/// <summary>Lets an action through <see cref="SubscriptionGuardAttribute"/> when the gym's subscription has lapsed.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class AllowExpiredSubscriptionAttribute : Attribute
{
}
