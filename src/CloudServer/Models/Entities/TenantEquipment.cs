/*
 * Tracks an item with an optional branch, serial number and dates. Status is a string defaulting
 * to Available, and NextServiceAt holds the next service date. Version and CreationHash are stored
 * beside these, with the hash defaulting to empty.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A gym asset/machine with its service schedule.</summary>
public class TenantEquipment : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? SerialNumber { get; set; }
    public string Status { get; set; } = "Available";
    public DateTime? PurchasedAt { get; set; }
    public DateTime? WarrantyEndsAt { get; set; }
    public DateTime? NextServiceAt { get; set; }
    public string? Notes { get; set; }
    public int Version { get; set; }
    public string CreationHash { get; set; } = string.Empty;
}
