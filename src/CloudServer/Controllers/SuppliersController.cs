/*
 * Defines a supplier record whose data-annotation attributes require a name and cap the lengths of
 * the name, phone and address.
 */
using System.ComponentModel.DataAnnotations;
using CloudServer.Data;
using CloudServer.Models;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;
/// <summary>
/// IsActive is true when no value is given, and Phone and Address may be null.
/// </summary>
public record SupplierDto(
        Guid RequestId,
        int Version,
        [Required][MaxLength(200)] string Name,
        [MaxLength(32)] string? Phone,
        [MaxLength(500)] string? Address,
        bool IsActive = true
    );
