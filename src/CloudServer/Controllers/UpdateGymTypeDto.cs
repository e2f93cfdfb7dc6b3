/*
 * Request body that carries one gym type string, empty by default.
 */
namespace CloudServer.Controllers;

public class UpdateGymTypeDto
{
    public string GymType { get; set; } = string.Empty;
}
