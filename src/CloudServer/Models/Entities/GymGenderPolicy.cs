/*
 * Three admission policies. Mixed is zero, so it is the default.
 */
namespace CloudServer.Models.Entities;

public enum GymGenderPolicy
{
    Mixed = 0,
    MenOnly = 1,
    WomenOnly = 2,
}
