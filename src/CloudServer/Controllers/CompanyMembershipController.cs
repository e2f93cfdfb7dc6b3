/*
 * Defines two positional records, each carrying an integer version; one also holds a request Guid.
 */
namespace CloudServer.Controllers;

public record MemberInviteDto(Guid RequestId, int Version);

public record MemberDisableDto(int Version);
