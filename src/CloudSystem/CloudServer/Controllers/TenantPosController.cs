/*
 * Request bodies for tenant POS sales and returns, bound from JSON and checked by data-annotation
 * validation. A sale carries line items, payments, an order-level discount and an optional
 * idempotency key. A return refers to existing sale items by id, with quantities and restock
 * flags.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CloudServer.Filters;
using CloudServer.Models.DTOs;
using CloudServer.Models.Entities;
using CloudServer.Data;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CloudServer.Controllers;

public sealed class TenantSaleDto
{
    /// <summary>
    /// Required only rejects a missing or null list; an empty list still passes.
    /// </summary>
    [Required] public List<TenantSaleItemDto> Items { get; init; }
    [Required] public List<TenantSalePaymentDto> Payments { get; init; }
    [Range(typeof(decimal), "0", "100000000000")] public decimal DiscountAmount { get; init; }
    [MaxLength(1000)] public string? Notes { get; init; }
    // คีย์กันขายซ้ำแบบ idempotent
    [MaxLength(96), MinLength(8)] public string? IdempotencyKey { get; init; }
}
public sealed class TenantSaleItemDto
{
    public Guid ProductId { get; init; }
    [Range(1, 10000)] public int Quantity { get; init; }
    [Range(typeof(decimal), "0", "10000000")] public decimal UnitPrice { get; init; }
    [Range(typeof(decimal), "0", "100000000000")] public decimal DiscountAmount { get; init; }
}
public sealed class TenantSalePaymentDto
{
    /// <summary>
    /// The 0.01 lower bound rejects zero and negative payments; Method is limited to 0 through 4.
    /// </summary>
    [Range(typeof(decimal), "0.01", "100000000000")] public decimal Amount { get; init; }
    [Range(0, 4)] public int Method { get; init; }
    [MaxLength(100)] public string? Reference { get; init; }
}
public sealed class TenantReturnDto
{
    [Required] public List<TenantReturnItemDto> Items { get; init; }
    [MaxLength(500)] public string? Reason { get; init; }
    [MaxLength(1000)] public string? Notes { get; init; }
    /// <summary>
    /// MinLength skips null, so the key is optional but must be 8 to 96 characters when sent.
    /// </summary>
    [MaxLength(96), MinLength(8)] public string? IdempotencyKey { get; init; }

    public int PaymentMethod { get; init; }
    public Guid? StockReturnBranchId { get; init; }
}
public sealed class TenantReturnItemDto
{
    public Guid SaleItemId { get; init; }
    [Range(1, 10000)] public int Quantity { get; init; }
    /// <summary>
    /// Defaults to true when the JSON omits it.
    /// </summary>
    public bool Restocked { get; init; } = true;
}
