using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Member subscription mirror (CloudMemberSubscriptions set; no code reads its columns yet).</summary>
public class CloudMemberSubscription : BaseEntity
{
}
