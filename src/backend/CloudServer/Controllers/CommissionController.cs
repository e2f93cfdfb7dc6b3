/*
 * Declares two input records whose data annotations bound what validation accepts: a commission
 * percentage from 0 to 100 with a version, and a settlement request.
 */
using CloudServer.Data;
using CloudServer.Models;
using CloudServer.Services;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers
{
    // -------------------- Local DTOs --------------------
    public record CommissionPolicyDto(
        [Range(typeof(decimal),"0","100")] decimal Percentage,
        int Version
    );

    /// <summary>
    /// Fingerprint must be present and at most 64 characters, BranchId may be null, and Method has
    /// no range check.
    /// </summary>
    public record CommissionSettlementDto(
        Guid RequestId,
        Guid? BranchId,
        [Required, MaxLength(64)] string Fingerprint,
        int Method,
        [MaxLength(1000)] string Note
    );
}
