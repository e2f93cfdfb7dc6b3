/*
 * Prices one gym visit in credits for a member and reports whether their wallet balance covers it.
 * ComputeCost checks the gym and loads its access pricing. It then takes the entry price from the
 * latest active peak override, the configured local peak window or the standard rate, and adds the
 * service add-ons in effect at the access time. IsPeakTime converts the UTC access time into the
 * gym's zone through ResolveTimeZone and compares minutes of the day parsed by TryParseHHmm. The
 * wallet service is queried last, only for the balance.
 */
using CloudServer.Data;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Models.Enums;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services
{
    public class CreditEngineService : ICreditEngineService
    {
        private readonly CloudDb        _db;
        private readonly IWalletService _wallet;

        public CreditEngineService(CloudDb db, IWalletService wallet)
        {
            _db     = db;
            _wallet = wallet;
        }

        public async Task<ApiResponse<ComputeCostResultDto>> ComputeCost(
            Guid memberId,
            Guid homeGymId,
            ComputeCostRequestDto req,
            CancellationToken ct = default)
        {
            // An empty GymId is rejected before any query runs, as a 400 failure rather than a
            // 404.
            if (req.GymId == Guid.Empty)
                return ApiResponse<ComputeCostResultDto>.Fail("GymId is required", 400);

            // Soft-deleted gyms count as missing and produce the 404 below.
            var gym = await _db.Gyms.AsNoTracking()
                .FirstOrDefaultAsync(g => g.Id == req.GymId && !g.IsDeleted, ct);
            if (gym == null)
                return ApiResponse<ComputeCostResultDto>.Fail("Gym not found", 404);

            // A gym with no pricing row still succeeds, with zero entry credits and the rule
            // NoPricing.
            var pricing = await _db.GymAccessPricings.AsNoTracking()
                .FirstOrDefaultAsync(p => p.GymId == req.GymId, ct);

            // The same instant drives both the peak test and the effective-date filter on service
            // prices.
            var accessTime = req.AccessTimeUtc ?? DateTime.UtcNow;
            var isPeak = false;
            long entryCredits = 0;
            string pricingRule = null;

            if (pricing != null)
            {
                // This is computed before the override lookup because both the override branch and
                // the time-window branch use it.
                var currentlyInPeakWindow = IsPeakTime(
                    accessTime,
                    pricing.PeakStartLocal,
                    pricing.PeakEndLocal,
                    pricing.Timezone);

                // OVERRIDE CHECK FIRST
                var peakOverride = await _db.PeakPricingOverrides.AsNoTracking()
                    .Where(o => o.GymId == req.GymId
                             && o.IsActive
                             && !o.IsDeleted)
                    .OrderByDescending(o => o.ActivatedAt)
                    .Select(o => new { o.Multiplier })
                    .FirstOrDefaultAsync(ct);

                // Only the most recently activated override counts. Its presence alone marks the
                // visit as peak, even outside the configured window.
                if (peakOverride is not null)
                {
                    // Manual override takes precedence. Scale the base rate by
                    // the multiplier.
                    isPeak = true;

                    // With 10 credits per entry and a multiplier of 1.5 this gives 15. Math.Round
                    // rounds halves to even, so 12.5 becomes 12.
                    var overrideScaled = (long)Math.Round(
                        pricing.CreditsPerEntry * (double)peakOverride.Multiplier);

                    // Inside the configured peak window the configured peak
                    // price also counts; whichever yields the higher charge wins.
                    var configuredPeak = currentlyInPeakWindow ? (pricing.PeakCreditsPerEntry ?? 0) : 0;
                    // Take an override result of 15. Inside the window with a configured peak of
                    // 20 the charge is 20, and with a configured peak of 12 it stays 15. Outside
                    // the window, or with no configured peak, it is 15.
                    entryCredits = Math.Max(
                        overrideScaled,
                        configuredPeak > 0 ? configuredPeak : overrideScaled);
                    pricingRule = "AutoPeak";
                }
                else if (currentlyInPeakWindow)
                {
                    isPeak       = true;
                    // A missing peak price falls back to the standard rate, but the visit is still
                    // flagged as peak.
                    entryCredits = pricing.PeakCreditsPerEntry ?? pricing.CreditsPerEntry;
                    pricingRule  = "TimeWindowPeak";
                }
                else
                {
                    entryCredits = pricing.CreditsPerEntry;
                    pricingRule  = "Standard";
                }
            }
            else
            {
                pricingRule = "NoPricing";
            }

            // Service add-ons
            long serviceCredits = 0;
            // An empty service list skips the query and leaves service credits at zero.
            if (req.Services.Count > 0)
            {
                // Codes are trimmed, upper-cased and deduplicated, so a code sent twice is charged
                // once.
                var serviceCodes = req.Services
                    .Select(s => s.Trim().ToUpperInvariant())
                    .Distinct()
                    .ToList();

                // A row applies only when the access time lies within its effective range. Each
                // bound of that range is inclusive, and a null bound leaves that side open.
                // Requested codes without a matching row add nothing and raise no error.
                var activeServices = await _db.CreditServicePricings.AsNoTracking()
                    .Where(p => p.GymId == req.GymId
                             && serviceCodes.Contains(p.ServiceCode.ToUpper())
                             && (p.EffectiveFrom == null || p.EffectiveFrom <= accessTime)
                             && (p.EffectiveTo   == null || p.EffectiveTo   >= accessTime))
                    .ToListAsync(ct);

                serviceCredits = activeServices.Sum(p => p.CreditsPerSession);
            }

            var total = entryCredits + serviceCredits;

            // The member's home gym is passed here, not the visited gym. HasSufficientBalance is
            // true when the balance equals or exceeds the total.
            var memberWallet = await _wallet.GetOrCreateWallet(memberId, homeGymId, ct);

            return ApiResponse<ComputeCostResultDto>.Success(new ComputeCostResultDto
            {
                GymId = req.GymId,
                GymName = gym.Name,
                GymType = gym.GymType.ToString(),
                BaseEntryCredits = entryCredits,
                ServiceCredits = serviceCredits,
                TotalCredits = total,
                IsPeak = isPeak,
                PricingRuleApplied = pricingRule,
                CurrentBalance = memberWallet.BalanceCredits,
                HasSufficientBalance = memberWallet.BalanceCredits >= total
            });
        }

        /// <summary>
        /// Determines whether <paramref name="utcTime"/> falls inside the peak
        /// window expressed in the gym's local time.
        /// </summary>
        internal static bool IsPeakTime(DateTime utcTime, string peakStart, string peakEnd, string timezone = null)
        {
            // Missing bounds mean the gym has no peak window.
            if (string.IsNullOrWhiteSpace(peakStart) || string.IsNullOrWhiteSpace(peakEnd))
                return false;

            // Unparseable bounds also disable the window instead of throwing.
            if (!TryParseHHmm(peakStart, out var startMinutes) ||
                !TryParseHHmm(peakEnd,   out var endMinutes))
            {
                return false;
            }

            var tz = ResolveTimeZone(timezone);
            var local = TimeZoneInfo.ConvertTimeFromUtc(utcTime, tz);
            // Seconds are dropped. For a 17:00–21:00 window (1020–1260), a local time of 18:30
            // gives 1110 and is peak. A local time of 21:00 gives 1260 and is not, because the end
            // is exclusive.
            var nowMinutes = local.Hour * 60 + local.Minute;

            // Standard window inside the day: 17:00–21:00.
            if (startMinutes < endMinutes)
                return nowMinutes >= startMinutes && nowMinutes < endMinutes;

            // Overnight window: 22:00–02:00 → wraps midnight.
            return nowMinutes >= startMinutes || nowMinutes < endMinutes;
        }

        /// <summary>
        /// Resolves an IANA timezone id (e.g. "Asia/Baghdad") to a TimeZoneInfo,
        /// falling back to Asia/Baghdad (Iraq market default) when the value is
        /// missing or unparseable. We try Asia/Baghdad explicitly rather than
        /// TimeZoneInfo.Local because the server may be deployed in UTC, which
        /// would silently break Iraq peak windows.
        /// </summary>
        private static TimeZoneInfo ResolveTimeZone(string ianaId)
        {
            // A blank id goes straight to the default. An unknown id, or any other lookup
            // exception, also falls back to it.
            if (!string.IsNullOrWhiteSpace(ianaId))
            {
                try { return TimeZoneInfo.FindSystemTimeZoneById(ianaId); }
                catch { /* fall through to default */ }
            }

            // If the host lacks the default zone as well, UTC is used, and peak windows are then
            // compared in UTC.
            try { return TimeZoneInfo.FindSystemTimeZoneById("Asia/Baghdad"); }
            catch { return TimeZoneInfo.Utc; /* last resort */ }
        }

        /// <summary>Parses an "HH:mm" string into total minutes since 00:00.</summary>
        private static bool TryParseHHmm(string s, out int totalMinutes)
        {
            // The out value is set first so that a failed parse still leaves it defined.
            totalMinutes = 0;
            var parts = s.Split(':');
            // Exactly one colon is required, so "17:00:00" or "1700" fails and disables the
            // window.
            if (parts.Length != 2) return false;
            if (!int.TryParse(parts[0], out var h)) return false;
            if (!int.TryParse(parts[1], out var m)) return false;
            // The parts are not range-checked; "7:05" yields 425.
            totalMinutes = h * 60 + m;
            return true;
        }
    }
}
