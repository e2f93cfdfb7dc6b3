/*
 * Holds a single optional, nullable text note as a request body.
 */
namespace CloudServer.Controllers;

public class MarkPaidDto
{
    public string? Notes { get; set; }
}
