/*
 * Tags a controller or action with group names, stored lower-cased with the invariant culture so
 * "Admin" and "admin" become the same name.
 */
namespace CloudServer.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class SwaggerGroupAttribute : Attribute
{
    public IReadOnlyList<string> GroupNames { get; }

    public SwaggerGroupAttribute(params string[] groupNames)
    {
        GroupNames = groupNames.Select(g => g.ToLowerInvariant()).ToList();
    }
}
