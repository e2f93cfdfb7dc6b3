/*
 * Holds one process-wide, settable configuration reference that code reads statically.
 */
namespace CloudServer.Helpers;

public static class ConfigProvider
{
    public static IConfiguration? Config { get; set; }
}
