/*
 * HomeAccess decides whether a member may enter a host gym from a device and, for credit-priced
 * gyms, debits their wallet. The installation comes from the license header via
 * ResolveInstallationId, and it must be active, unexpired and bound to the host gym. Traditional
 * gyms are allowed at once. Otherwise the member is resolved, an earlier transaction with the same
 * idempotency key is replayed, and a hybrid member with an active membership enters free. Any
 * other entry is priced from entry rules plus requested services, debited through the wallet
 * service, recorded in a pricing audit log and returned with the pricing config for the device to
 * cache.
 */
using System.ComponentModel.DataAnnotations;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;

namespace CloudServer.Controllers;

public partial class DeviceController
{
    /// <summary>
    /// Home network entry gate: credit-based entry + wallet debit.
    /// Traditional -> 200 not-credits-gym; Hybrid+active -> no-charge; else auto dynamic peak + services.
    /// </summary>
    [HttpPost("home-access")]
    public async Task<IActionResult> HomeAccess([FromBody] HomeAccessRequest req, CancellationToken ct)
    {
        // Null when no usable token header is present or the device service cannot map the token
        // to an installation.
        var instId = ResolveInstallationId();
        if (!instId.HasValue)
            return Unauthorized(ApiResponse<HomeAccessResponse>.Fail("Missing or invalid license token", 401));

        // Read-only projection of the three columns the checks below need, so nothing is tracked
        // by the context.
        var installation = await _db.Installations.AsNoTracking()
            .Where(i => i.Id == instId.Value)
            .Select(i => new { i.GymId, i.Status, i.ExpiresAt })
            .FirstOrDefaultAsync(ct);
        if (installation == null)
            return Unauthorized(ApiResponse<HomeAccessResponse>.Fail("Installation not found", 401));
        if (installation.Status != InstallationStatus.Active)
            return StatusCode(403, ApiResponse<HomeAccessResponse>.Fail(
                $"Installation not active ({installation.Status})", 403));
        if (installation.ExpiresAt < DateTime.UtcNow)
            return StatusCode(403, ApiResponse<HomeAccessResponse>.Fail("Installation license has expired", 403));

        // An empty HostGymId falls back to the installation's own gym, so the check below fails
        // only when the caller names a different gym.
        var gymId = req.HostGymId != Guid.Empty ? req.HostGymId : installation.GymId;
        if (installation.GymId != gymId)
            return StatusCode(403, ApiResponse<HomeAccessResponse>.Fail(
                "License token does not authorize this host gym", 403));

        var gym = await _db.Gyms.AsNoTracking()
            .Where(g => g.Id == gymId && !g.IsDeleted)
            .Select(g => new { g.GymType, g.Name })
            .FirstOrDefaultAsync(ct);
        if (gym == null)
            return NotFound(ApiResponse<HomeAccessResponse>.Fail("Gym not found", 404));

        // Traditional gym — credits not used
        if (gym.GymType == GymType.Traditional)
        {
            // Returns before the idempotency key or member lookup, so this response carries no
            // member id and nothing is charged.
            return Ok(ApiResponse<HomeAccessResponse>.Success(new HomeAccessResponse
            {
                Allowed = true,
                DecisionType = "not-credits-gym",
                Reason = "traditional gym — no credits required",
                CachedPricingConfig = new HomePricingConfigDto { GymType = "Traditional" }
            }));
        }

        // The key is required only on the credit paths, where it scopes both the replay lookup and
        // the wallet debit.
        if (string.IsNullOrWhiteSpace(req.IdempotencyKey))
            return BadRequest(ApiResponse<HomeAccessResponse>.Fail("IdempotencyKey is required", 400));

        // Resolve member
        CloudMember? member = null;
        // An explicit member id wins; the credential is used only when the id is absent or empty.
        // Both paths accept only members of this gym whose status is null or "active".
        if (req.CloudMemberId.HasValue && req.CloudMemberId.Value != Guid.Empty)
        {
            member = await _db.CloudMembers.AsNoTracking()
                .Where(m => m.Id == req.CloudMemberId.Value && m.GymId == gymId &&
                            (m.Status == null || m.Status == "active"))
                .FirstOrDefaultAsync(ct);
        }
        else
        {
            // The credential must equal the phone number or email exactly; if several members
            // match, FirstOrDefault picks one with no ordering.
            member = await _db.CloudMembers.AsNoTracking()
                .Where(m => m.GymId == gymId && (m.Status == null || m.Status == "active"))
                .Where(m => m.PhoneNumber == req.CredentialValue || m.Email == req.CredentialValue)
                .FirstOrDefaultAsync(ct);
        }
        // An unknown member is a normal 200 response with Allowed false, not an error status.
        if (member == null)
            return Ok(ApiResponse<HomeAccessResponse>.Success(new HomeAccessResponse
            {
                Allowed = false,
                DecisionType = "deny",
                Reason = "member not found in cloud"
            }));

        // Idempotency
        var existing = await _db.WalletTransactions.AsNoTracking()
            .Where(t => t.IdempotencyKey == req.IdempotencyKey && t.MemberId == member.Id)
            .FirstOrDefaultAsync(ct);
        // A transaction already stored for this key and member is reported as charged with its
        // stored credits and balance, without a new debit or audit row. This runs before the
        // hybrid check, so a replay always reads as charged.
        if (existing != null)
            return Ok(ApiResponse<HomeAccessResponse>.Success(new HomeAccessResponse
            {
                Allowed = true,
                DecisionType = "charged",
                Reason = "idempotent replay",
                MemberId = member.Id,
                MemberFullName = member.FullName,
                CreditsCharged = existing.Credits,
                BalanceAfter = existing.BalanceAfter,
                WalletTransactionId = existing.Id
            }));

        // Hybrid + active subscription → free entry (no charge)
        if (gym.GymType == GymType.Hybrid && req.HasActiveMembership)
        {
            // HasActiveMembership is taken from the request; only hybrid gyms honour it, and they
            // skip all pricing.
            return Ok(ApiResponse<HomeAccessResponse>.Success(new HomeAccessResponse
            {
                Allowed = true,
                DecisionType = "no-charge",
                Reason = "hybrid gym — member has active subscription",
                MemberId = member.Id,
                MemberFullName = member.FullName
            }));
        }

        // Gym entry pricing + dynamic peak (computed server-side)
        var entryPricing = await _db.GymAccessPricings.AsNoTracking()
            .FirstOrDefaultAsync(p => p.GymId == gymId, ct);

        // One timestamp drives the peak check, the service effective window and the audit
        // AccessAt, so they agree.
        var nowUtc = DateTime.UtcNow;
        // With no pricing row, entry cost stays 0 and the rule stays "standard".
        long entryCost = 0;
        string entryRuleName = "standard";

        if (entryPricing != null)
        {
            // Peak is judged against the gym's local peak window in its configured timezone.
            var isPeakTime = CreditEngineService.IsPeakTime(nowUtc, entryPricing.PeakStartLocal, entryPricing.PeakEndLocal, entryPricing.Timezone);

            // Auto-peak check
            var activeOverride = await _db.PeakPricingOverrides.AsNoTracking()
                .Where(o => o.GymId == gymId && o.IsActive && !o.IsDeleted)
                .OrderByDescending(o => o.ActivatedAt)
                .Select(o => new { o.Multiplier })
                .FirstOrDefaultAsync(ct);

            // The override used is the most recently activated one that is active and not deleted.
            // With CreditsPerEntry 10 and multiplier 1.5, baseCredits is 15; at peak with
            // PeakCreditsPerEntry 12 the cost is max(15, 12) = 15, and with 20 it is 20; off peak
            // it is 15.
            if (activeOverride != null)
            {
                // Math.Round uses banker's rounding by default, so 10 × 1.25 = 12.5 becomes 12.
                var baseCredits = (long)Math.Round(entryPricing.CreditsPerEntry * (double)activeOverride.Multiplier);
                // Use dynamic peak credits if peak hours, else base
                var finalBase = isPeakTime && entryPricing.PeakCreditsPerEntry is > 0
                    ? entryPricing.PeakCreditsPerEntry.Value
                    : baseCredits;
                entryCost = Math.Max(baseCredits, finalBase);
                entryRuleName = "auto-peak";
            }
            else if (isPeakTime)
            {
                // A missing peak price falls back to the standard price. Unlike the auto-peak
                // branch, a configured peak price of 0 is used as it is.
                entryCost = entryPricing.PeakCreditsPerEntry ?? entryPricing.CreditsPerEntry;
                entryRuleName = "peak";
            }
            else
            {
                entryCost = entryPricing.CreditsPerEntry;
                entryRuleName = "standard";
            }
        }

        // Service pricing
        long serviceCost = 0;
        // Codes are trimmed, upper-cased and deduplicated, so "spa " and "SPA" count once. Each
        // pricing row matching a code within its effective window (null bounds are open) adds its
        // CreditsPerSession, so overlapping rows for one code all count, and unknown codes cost
        // nothing.
        if (req.Services.Count > 0)
        {
            var codes = req.Services.Select(s => s.Trim().ToUpperInvariant()).Distinct().ToList();
            var configs = await _db.CreditServicePricings.AsNoTracking()
                .Where(p => p.GymId == gymId && codes.Contains(p.ServiceCode.ToUpper()) &&
                            (p.EffectiveFrom == null || p.EffectiveFrom <= nowUtc) &&
                            (p.EffectiveTo == null || p.EffectiveTo >= nowUtc))
                .ToListAsync(ct);
            serviceCost = configs.Sum(p => p.CreditsPerSession);
        }

        var totalCost = entryCost + serviceCost;
        // A zero total lets the member in without a wallet call or an audit row.
        if (totalCost == 0)
            return Ok(ApiResponse<HomeAccessResponse>.Success(new HomeAccessResponse
            {
                Allowed = true,
                DecisionType = "no-charge",
                Reason = "no pricing configured",
                MemberId = member.Id,
                MemberFullName = member.FullName
            }));

        // Debit via wallet service
        var debit = await _wallet.ApplyTransaction(
            memberId: member.Id,
            homeGymId: member.GymId,
            gymId: gymId,
            type: WalletTxnType.HomeAccess,
            direction: WalletTxnDirection.Debit,
            credits: totalCost,
            idempotencyKey: req.IdempotencyKey,
            noteAr: "دخول النادي (كريدت)",
            noteEn: "Gym home access (credits)",
            ct: ct);

        // The wallet is asked to debit entry plus services under the same idempotency key. A 402
        // from the wallet maps to "insufficient-credits" and any other failure to "deny"; both
        // reach the client as 200 with Allowed false.
        if (!debit.IsSuccess)
        {
            var denyKind = debit.StatusCode == 402 ? "insufficient_credits" : "wallet_error";
            return Ok(ApiResponse<HomeAccessResponse>.Success(new HomeAccessResponse
            {
                Allowed = false,
                DecisionType = denyKind == "insufficient_credits" ? "insufficient-credits" : "deny",
                Reason = debit.Message ?? "wallet debit failed",
                MemberId = member.Id,
                MemberFullName = member.FullName
            }));
        }

        // Full pricing audit log
        var audit = new PricingAuditLog
        {
            GymId = gymId,
            MemberId = member.Id,
            BaseCost = entryCost,
            RuleName = entryRuleName switch { "auto-peak" => "AutoPeak", "peak" => "TimeWindowPeak", _ => "Standard" },
            Multiplier = entryRuleName == "standard" ? 1.0m : (entryPricing != null && entryPricing.CreditsPerEntry > 0
                ? Math.Round((decimal)entryCost / entryPricing.CreditsPerEntry, 2)
                : 1.0m),
            FinalCost = totalCost,
            WalletTransactionId = debit.Data!.Id.ToString(),
            AccessAt = nowUtc
        };
        // The audit multiplier is entryCost over CreditsPerEntry rounded to 2 places, so 15 over
        // 10 gives 1.50 and a peak price of 12 over 10 gives 1.20. "standard" is always 1.0, and
        // the rule name is mapped to AutoPeak, TimeWindowPeak or Standard.
        _db.PricingAuditLogs.Add(audit);
        // This save runs only after the wallet call has returned success.
        await _db.SaveChangesAsync(ct);

        // Null when the gym has no entry pricing row.
        var pricingConfig = entryPricing != null ? new HomePricingConfigDto
        {
            GymType = gym.GymType.ToString(),
            CreditsPerEntry = entryPricing.CreditsPerEntry,
            PeakCreditsPerEntry = entryPricing.PeakCreditsPerEntry,
            PeakStartLocal = entryPricing.PeakStartLocal,
            PeakEndLocal = entryPricing.PeakEndLocal,
            Timezone = entryPricing.Timezone
        } : null;

        // PricingRuleName returns the internal lowercase rule name, not the mapped name stored in
        // the audit log.
        return Ok(ApiResponse<HomeAccessResponse>.Success(new HomeAccessResponse
        {
            Allowed = true,
            DecisionType = "charged",
            Reason = $"charged {totalCost} credits",
            MemberId = member.Id,
            MemberFullName = member.FullName,
            CreditsCharged = totalCost,
            PricingRuleName = entryRuleName,
            BalanceAfter = debit.Data.BalanceAfter,
            WalletTransactionId = debit.Data.Id,
            CachedPricingConfig = pricingConfig
        }));
    }

    /// <summary>
    /// Parses "H:mm"-style text into minutes since midnight, so "07:30" gives 450. Anything other
    /// than exactly one colon fails, with totalMinutes left at 0. Ranges are not checked, so
    /// "25:99" gives 1599 and "-1:00" gives -60.
    /// </summary>
    private static bool TryParseHHmm(string s, out int totalMinutes)
    {
        totalMinutes = 0;
        var p = s.Split(':');
        if (p.Length != 2) return false;
        if (!int.TryParse(p[0], out var h) || !int.TryParse(p[1], out var m)) return false;
        totalMinutes = h * 60 + m;
        return true;
    }

    /// <summary>Bearer, License or X-License-Token -> InstallationId, else null.</summary>
    private Guid? ResolveInstallationId()
    {
        // X-License-Token takes precedence. Otherwise the Authorization header is read with a
        // "License " or "Bearer " scheme, matched case-insensitively, and any other scheme yields
        // no token.
        var xLicense = Request.Headers["X-License-Token"].ToString();
        if (string.IsNullOrWhiteSpace(xLicense))
        {
            var auth = Request.Headers.Authorization.ToString();
            if (auth.StartsWith("License ", StringComparison.OrdinalIgnoreCase))
                xLicense = auth["License ".Length..].Trim();
            else if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                xLicense = auth["Bearer ".Length..].Trim();
        }

        // Mapping a token to an installation is left to the device service, which may itself
        // return null.
        return string.IsNullOrWhiteSpace(xLicense) ? null : _svc.ResolveInstallationFromToken(xLicense);
    }
}
