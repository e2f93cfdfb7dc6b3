/*
 * Defines account statuses; Active, value 0, is the only one.
 */
namespace CloudServer.Models.Enums;

public enum AccountStatus
{
    Active = 0,
}
