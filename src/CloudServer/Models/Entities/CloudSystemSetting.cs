/*
 * Holds one platform setting as a string key and a string value, with an optional description and
 * modification time.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A platform-wide key/value setting.</summary>
public class CloudSystemSetting : BaseEntity
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime? LastModifiedAt { get; set; }
}
