/*
 * Records hold either a recurring expense's full fields or just its active flag and version, with
 * data annotations bounding description length, amount and anchor day.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers
{
    /// <summary>
    /// Omitted trailing arguments leave category, branch and anchor day null, the expense active
    /// and its version zero.
    /// </summary>
    public record RecurringExpenseDto(
        Guid RequestId,
        [Required, MaxLength(400)] string Description,
        [Range(typeof(decimal), "0.01", "10000000")] decimal Amount,
        int PaymentMethod,
        int IntervalDays,
        int IntervalMonths,
        DateTime NextDueAt,
        Guid? CategoryId = null,
        Guid? BranchId = null,
        bool IsActive = true,
        int Version = 0,
        [Range(1, 31)] int? AnchorDay = null);
    public record RecurringStatusDto(
      bool IsActive,
      int Version);
}
