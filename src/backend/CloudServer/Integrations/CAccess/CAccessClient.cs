/*
 * Record shapes for access-control events and a cursor-paged batch of them.
 */
namespace CloudServer.Integrations.CAccess;

public record CAccessEvent(string Id, string Type, string ExternalMemberId, string SiteCode, DateTime EventTime, string? DeviceName, string? DecisionReason);
public record CAccessEventPage(List<CAccessEvent> Data, string? NextCursor);
