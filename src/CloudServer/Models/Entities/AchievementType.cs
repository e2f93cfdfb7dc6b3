/*
 * Fixes each achievement to an explicit number from 0 to 10, so each value stays tied to its name
 * regardless of member order.
 */
namespace CloudServer.Models.Entities;

public enum AchievementType
{
    FirstVisit = 0,
    TenVisits = 1,
    FiftyVisits = 2,
    OneHundredVisits = 3,
    WeekStreak3 = 4,
    WeekStreak4 = 5,
    WeekStreak8 = 6,
    NightOwl = 7,
    EarlyBird = 8,
    MultiGymExplorer = 9,
    ReferralStarter = 10
}
