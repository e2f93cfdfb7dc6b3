namespace CloudServer.Models.Entities;

/// <summary>
/// Two gym kinds. Traditional is zero, so it is the default.
/// </summary>
public enum GymType
{
    Traditional = 0,
    Hybrid = 1,
}
