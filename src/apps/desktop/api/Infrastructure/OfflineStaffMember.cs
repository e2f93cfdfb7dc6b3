/*
 * Holds one staff row sent by a desktop installation for offline sync.
 */
namespace CloudServer.Desktop;
public sealed record OfflineStaffMember(
    Guid Id,
    string FullName,
    string Role,
    Guid? BranchId);
