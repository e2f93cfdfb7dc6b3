using System.ComponentModel.DataAnnotations;
using CloudServer.Models.Entities;

namespace CloudServer.Controllers;

public record TenantExpenseDto(
    Guid? CategoryId,
    [property: Range(typeof(decimal), "0.01", "100000000000")] decimal Amount,
    DateTime Date,
    [property: Range(0, 4)] int PaymentMethod,
    [property: MaxLength(500)] string? Description,
    [property: MaxLength(1000)] string? Notes,
    [property: MaxLength(500)] string? AttachmentUrl,
    [property: MaxLength(100)] string? ReferenceNumber,
    [property: MaxLength(8)] string? Currency = "IQD",
    Guid? RequestId = null);

public record TenantExpenseApprovalDto(
    [property: Range(1, 2)] int Status,
    [property: MaxLength(500)] string? Note,
    bool OwnExpenseOverride = false);

public record TenantExpenseCategoryDto(
    [property: Required, MaxLength(100)] string Name,
    [property: MaxLength(500)] string? Description,
    [property: MaxLength(20)] string? Color);
