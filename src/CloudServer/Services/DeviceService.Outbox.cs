/*
 * Applies one synced outbox item from a gym installation to the cloud mirror tables. The entity
 * type picks the branch, and the item's EntityUuid becomes the row id: members are created or
 * updated and may be soft-deleted, while attendance, access and device log rows are inserted once.
 * Each branch throws when an existing row belongs to another gym. No SaveChanges is called here,
 * so nothing persists until the context is saved.
 */
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using Newtonsoft.Json;

namespace CloudServer.Services;

public partial class DeviceService
{
    /// <summary>
    /// Newtonsoft settings that mark parsed DateTimes as UTC, so payload times are stored as UTC.
    /// </summary>
    private static readonly JsonSerializerSettings UtcJson = new() { DateTimeZoneHandling = DateTimeZoneHandling.Utc };

    /// <summary>
    /// Writes one pushed row into the gym's cloud mirror table its entity type names (Member, Attendance,
    /// Access, DeviceLog). The item's UUID is the row's id: a member is upserted (op "delete" marks it deleted),
    /// a log row is written once. A UUID of another gym's row, or an unknown type, fails the item.
    /// </summary>
    private async Task ApplyOutboxItem(Guid gymId, Guid installationId, string entityType, OutboxSyncItem item, DateTime now)
    {
        // Op matches case-insensitively, so "Delete" counts too; any other value, including null,
        // is an upsert.
        var delete = string.Equals(item.Op, "delete", StringComparison.OrdinalIgnoreCase);
        // Type names match in any case; "DeviceLog" and "devicelog" both reach the device log
        // branch.
        switch (entityType.ToLowerInvariant())
        {
            case "member":
            {
                // A payload of JSON "null" yields a blank DTO instead of null, so the field copies
                // below never dereference null.
                var m = JsonConvert.DeserializeObject<DeviceMemberDto>(item.PayloadJson, UtcJson) ?? new DeviceMemberDto();
                var row = await _db.CloudMembers.FindAsync(item.EntityUuid);
                if (row is null)
                {
                    // Deleting a member the cloud never had does nothing instead of creating a
                    // deleted row.
                    if (delete) return;
                    row = new CloudMember { Id = item.EntityUuid, GymId = gymId, CreatedAt = now };
                    _db.CloudMembers.Add(row);
                }
                else if (row.GymId != gymId) throw new InvalidOperationException("Entity belongs to another gym");
                row.InstallationId = installationId;
                row.LastSyncAt = now;
                row.UpdatedAt = now;
                // Delete marks the row instead of removing it; a later non-delete op for the same
                // UUID clears IsDeleted and DeletedAt again.
                row.IsDeleted = delete;
                row.DeletedAt = delete ? now : null;
                // A delete leaves the member's other fields as they were.
                if (delete) return;
                row.BranchId = m.BranchId;
                row.FullName = m.FullName;
                row.PhoneNumber = m.PhoneNumber;
                row.Email = m.Email;
                row.Status = m.Status ?? "active";
                row.BirthDay = m.BirthDay;
                return;
            }
            case "attendance":
            {
                var existing = await _db.CloudAttendanceLogs.FindAsync(item.EntityUuid);
                // Log rows are write-once: a repeated UUID from the same gym is skipped, so
                // resending an item changes nothing, while one from another gym throws.
                if (existing is not null) { Owned(existing.GymId); return; }
                var a = JsonConvert.DeserializeObject<DeviceAttendanceDto>(item.PayloadJson, UtcJson) ?? new DeviceAttendanceDto();
                _db.CloudAttendanceLogs.Add(new CloudAttendanceLog
                {
                    Id = item.EntityUuid, GymId = gymId, BranchId = a.BranchId, InstallationId = installationId,
                    MemberId = a.MemberId, At = Required(a.At), Direction = a.Direction, Source = a.Source
                });
                return;
            }
            case "access":
            {
                var existing = await _db.CloudAccessLogs.FindAsync(item.EntityUuid);
                if (existing is not null) { Owned(existing.GymId); return; }
                var a = JsonConvert.DeserializeObject<DeviceAccessDto>(item.PayloadJson, UtcJson) ?? new DeviceAccessDto();
                _db.CloudAccessLogs.Add(new CloudAccessLog
                {
                    Id = item.EntityUuid, GymId = gymId, BranchId = a.BranchId, InstallationId = installationId,
                    MemberId = a.MemberId, GateId = a.GateId, At = Required(a.At), Outcome = a.Outcome, Reason = a.Reason
                });
                return;
            }
            case "devicelog":
            {
                var existing = await _db.CloudDeviceLogs.FindAsync(item.EntityUuid);
                if (existing is not null) { Owned(existing.GymId); return; }
                var d = JsonConvert.DeserializeObject<DeviceLogDto>(item.PayloadJson, UtcJson) ?? new DeviceLogDto();
                _db.CloudDeviceLogs.Add(new CloudDeviceLog
                {
                    Id = item.EntityUuid, GymId = gymId, InstallationId = installationId,
                    DeviceId = d.DeviceId, At = Required(d.At), Level = d.Level, Message = d.Message
                });
                return;
            }
            default:
                throw new InvalidOperationException($"Unsupported entity type '{entityType}'");
        }

        // Rejects a timestamp left at DateTime's default, which is what an omitted "at"
        // deserializes to.
        static DateTime Required(DateTime at) =>
            at == default ? throw new InvalidOperationException("at is required") : at;

        void Owned(Guid rowGymId)
        {
            if (rowGymId != gymId) throw new InvalidOperationException("Entity belongs to another gym");
        }
    }
}
