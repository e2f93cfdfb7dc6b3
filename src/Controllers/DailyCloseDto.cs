/*
 * Holds a day, fingerprint and optional notes in an immutable record compared by value.
 */
namespace CloudServer.Controllers
{
    public record DailyCloseDto(string Day, string Fingerprint, string? Notes);
}
