/*
 * Request-body records for tenant expense and expense-category endpoints, with data-annotation
 * limits on each field that ASP.NET Core model validation can check before a handler runs.
 */
using System.ComponentModel.DataAnnotations;
using CloudServer.Models.Entities;

namespace CloudServer.Controllers;

/// <summary>
/// Amount must lie between 0.01 and 100000000000, so zero or negative amounts fail, and Currency
/// falls back to "IQD" when omitted.
/// </summary>
public record TenantExpenseDto(
    Guid? CategoryId,
    [param: Range(typeof(decimal), "0.01", "100000000000")] decimal Amount,
    DateTime Date,
    [param: Range(0, 4)] int PaymentMethod,
    [param: MaxLength(500)] string? Description,
    [param: MaxLength(1000)] string? Notes,
    [param: MaxLength(500)] string? AttachmentUrl,
    [param: MaxLength(100)] string? ReferenceNumber,
    [param: MaxLength(8)] string? Currency = "IQD",
    Guid? RequestId = null);

/// <summary>
/// Status accepts only 1 or 2, and OwnExpenseOverride is false unless sent.
/// </summary>
public record TenantExpenseApprovalDto(
    [param: Range(1, 2)] int Status,
    [param: MaxLength(500)] string? Note,
    bool OwnExpenseOverride = false);

/// <summary>
/// Name is required, with at most 100 characters.
/// </summary>
public record TenantExpenseCategoryDto(
    [param: Required, MaxLength(100)] string Name,
    [param: MaxLength(500)] string? Description,
    [param: MaxLength(20)] string? Color);
