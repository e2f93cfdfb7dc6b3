/*
 * Declares a single status, Active, stored as zero.
 */
namespace CloudServer.Models.Entities;

public enum DayPassStatus
{
    Active = 0
}
