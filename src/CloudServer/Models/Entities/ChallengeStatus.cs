/*
 * Challenge lifecycle states. Active is 0, so an unset Status reads as Active.
 */
namespace CloudServer.Models.Entities;

public enum ChallengeStatus
{
    Active = 0,
    Completed = 1,
    Cancelled = 2
}
