using Microsoft.AspNetCore.Identity;

namespace CloudServer.Models.Entities;

/// <summary>An identity role of cloud users.</summary>
public class CloudRole : IdentityRole<Guid>
{
}
