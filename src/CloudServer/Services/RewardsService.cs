/*
 * Runs the member rewards features on one database context and a wallet service: achievements,
 * challenges, referrals, a monthly visit leaderboard, step-based activity rewards and admin
 * settings. Most visit features read attendance logs whose direction is null or "in", and every
 * credit goes through the wallet's ApplyTransaction with a key string built from member, source
 * and period. Reward amounts come from system settings read by GetRewardConfigAsync, with built-in
 * defaults. Background jobs change tracked entities and save at set points. Referral processing
 * ends by re-running achievement evaluation for each referrer, so its save must come first.
 */
using CloudServer.Data;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

public class RewardsService : IRewardsService
{
    /// <summary>
    /// One context is shared by all methods, and entities loaded through it are change-tracked.
    /// Property edits made in the loops below therefore persist at the next SaveChangesAsync
    /// without explicit Update calls.
    /// </summary>
    private readonly CloudDb _db;
    /// <summary>
    /// Every credit in this class goes through this service. Each call passes a key string built
    /// from member and source, so a rerun for the same source presents the same key.
    /// </summary>
    private readonly IWalletService _wallet;
    private readonly ILogger<RewardsService> _log;

    /// <summary>
    /// Keys of SystemSettings rows read by GetRewardConfigAsync and written by
    /// UpdateRewardConfigAsync. Values are stored as text and parsed as long.
    /// </summary>
    private const string KeyCredsPer1000Steps = "rewards:credits_per_1000_steps";
    private const string KeyReferrerBonus = "rewards:referrer_bonus_credits";
    private const string KeyRefereeBonus = "rewards:referee_bonus_credits";
    private const string KeyLboard1 = "rewards:leaderboard_top1_credits";
    private const string KeyLboard2 = "rewards:leaderboard_top2_credits";
    private const string KeyLboard3 = "rewards:leaderboard_top3_credits";

    public RewardsService(CloudDb db, IWalletService wallet, ILogger<RewardsService> log)
    {
        _db = db;
        _wallet = wallet;
        _log = log;
    }

    // ── Achievements ──────────────────────────────────────────────────────────

    public async Task EvaluateAchievementsAsync(
        Guid memberId, Guid homeGymId, CancellationToken ct = default)
    {
        // Types the member already holds are skipped in the loop below, so later runs don't award
        // them again.
        var earned = await _db.MemberAchievements
            .Where(a => a.MemberId == memberId)
            .Select(a => a.Type)
            .ToListAsync(ct);

        var earnedSet = new HashSet<AchievementType>(earned);

        // Gather visit data
        var visitLogs = await _db.CloudAttendanceLogs
            .Where(l => l.MemberId == memberId && (l.Direction == null || l.Direction == "in"))
            .Select(l => new { l.GymId, l.At })
            .ToListAsync(ct);

        // Counts check-ins only. A null direction counts as an entry and "out" rows are excluded,
        // so an entry and exit pair counts once.
        var totalVisits = visitLogs.Count;

        // A referral counts once its status is FirstVisitDone or any status ordered after it in
        // the enum.
        var referralCount = await _db.ReferralRewards
            .CountAsync(r => r.ReferrerId == memberId && r.Status >= ReferralStatus.FirstVisitDone, ct);

        // Check each achievement
        var newAchievements = new List<AchievementType>();

        // Walks every enum value. A value with no rule in the switch falls to false, so a new enum
        // member is never unlocked until a rule is added.
        foreach (var type in Enum.GetValues<AchievementType>())
        {
            if (earnedSet.Contains(type)) continue;

            // Hours are read from the stored At values as they are, so NightOwl (21:00 or later)
            // and EarlyBird (before 07:00) use the stored clock. Week streaks are recomputed for
            // each type from the same log list.
            var unlocked = type switch
            {
                AchievementType.FirstVisit => totalVisits >= 1,
                AchievementType.TenVisits => totalVisits >= 10,
                AchievementType.FiftyVisits => totalVisits >= 50,
                AchievementType.OneHundredVisits => totalVisits >= 100,
                AchievementType.WeekStreak3 => ComputeWeekStreak(visitLogs.Select(l => l.At)) >= 3,
                AchievementType.WeekStreak4 => ComputeWeekStreak(visitLogs.Select(l => l.At)) >= 4,
                AchievementType.WeekStreak8 => ComputeWeekStreak(visitLogs.Select(l => l.At)) >= 8,
                AchievementType.NightOwl => visitLogs.Count(l => l.At.Hour >= 21) >= 5,
                AchievementType.EarlyBird => visitLogs.Count(l => l.At.Hour < 7) >= 5,
                AchievementType.MultiGymExplorer => visitLogs.Select(l => l.GymId).Distinct().Count() >= 3,
                AchievementType.ReferralStarter => referralCount >= 1,
                _ => false,
            };

            if (unlocked) newAchievements.Add(type);
        }

        var cfg = await GetRewardConfigAsync(ct);

        foreach (var type in newAchievements)
        {
            // Indexes the definitions dictionary directly, so a type without an entry throws
            // KeyNotFoundException before anything is saved.
            var def = AchievementDefinitions.Defs[type];
            // The key is stable for a member and type, for example achievement:{32 hex
            // digits}:TenVisits. A re-evaluation therefore presents the same key to the wallet.
            var idemKey = $"achievement:{memberId:N}:{type}";

            // Credit the wallet
            var tx = await _wallet.ApplyTransaction(
                memberId, homeGymId,
                WalletTxnType.AchievementBonus, WalletTxnDirection.Credit, def.RewardCredits,
                idemKey, null, null,
                $"إنجاز جديد: {def.TitleAr}", $"Achievement unlocked: {def.TitleEn}", ct);

            // The row is recorded even when the wallet call fails. In that case
            // WalletTransactionId is null, while CreditsAwarded still holds the definition amount.
            _db.MemberAchievements.Add(new MemberAchievement
            {
                MemberId = memberId,
                HomeGymId = homeGymId,
                Type = type,
                UnlockedAt = DateTime.UtcNow,
                CreditsAwarded = def.RewardCredits,
                WalletTransactionId = tx.IsSuccess ? tx.Data?.Id : null,
            });
        }

        // One save covers all new rows, and nothing is saved when there are none. Wallet calls
        // happen before this save, so if it throws, the next run finds the same types missing and
        // reuses the same keys.
        if (newAchievements.Count > 0)
            await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Computes the number of consecutive calendar weeks (starting from this week going back)
    /// where the member has at least one gym visit.
    /// </summary>
    private static int ComputeWeekStreak(IEnumerable<DateTime> dates)
    {
        // Distinct ISO (year, week) keys, newest first. Tuple comparison orders by year, then by
        // week.
        var weeks = dates
            .Select(d => IsoWeekKey(d))
            .Distinct()
            .OrderByDescending(w => w)
            .ToList();

        if (!weeks.Any()) return 0;

        int streak = 0;
        // The streak is anchored at the current UTC week. With no visit this week, the first key
        // is older, the loop breaks and the result is 0. Example: visits in weeks W, W-1 and W-3
        // give 1 and then 2, and then W-3 < W-2 breaks, so the result is 2.
        var current = IsoWeekKey(DateTime.UtcNow);

        foreach (var week in weeks)
        {
            if (week == current)
            {
                streak++;
                // The previous key comes from a real date rather than Week - 1, so stepping back
                // from week 1 lands on week 52 or 53 of the prior ISO year.
                current = PreviousWeekKey(current);
            }
            else if (week.Year < current.Year || (week.Year == current.Year && week.Week < current.Week))
            {
                break; // gap in streak
            }
        }
        return streak;
    }

    private static (int Year, int Week) IsoWeekKey(DateTime d)
    {
        // Near the new year the ISO week-numbering year can differ from the calendar year, so the
        // year comes from ISOWeek.GetYear, not from d.Year.
        int w = System.Globalization.ISOWeek.GetWeekOfYear(d);
        return (System.Globalization.ISOWeek.GetYear(d), w);
    }

    private static (int Year, int Week) PreviousWeekKey((int Year, int Week) current)
    {
        // The day before the Monday that starts the given week is the Sunday of the previous ISO
        // week.
        var d = FirstDayOfIsoWeek(current.Year, current.Week).AddDays(-1);
        return IsoWeekKey(d);
    }

    private static DateTime FirstDayOfIsoWeek(int year, int week)
    {
        // 4 January always lies in ISO week 1, so backing up to its Monday gives the start of week
        // 1. (DayOfWeek + 6) % 7 maps Monday to 0 and Sunday to 6, so when 4 January is a Thursday
        // (4) it backs up 3 days.
        var jan4 = new DateTime(year, 1, 4);
        var weekStart = jan4.AddDays(-(((int)jan4.DayOfWeek + 6) % 7));
        return weekStart.AddDays((week - 1) * 7);
    }

    public async Task<AchievementListDto> GetMemberAchievementsAsync(
        Guid memberId, CancellationToken ct = default)
    {
        var earned = await _db.MemberAchievements
            .Where(a => a.MemberId == memberId)
            .ToListAsync(ct);

        // ToDictionary throws on a duplicate key, so this needs at most one row per member and
        // achievement type.
        var earnedMap = earned.ToDictionary(a => a.Type);

        // Lists every defined achievement, earned or not, in the dictionary's enumeration order.
        // Each definition is deconstructed as a six-part tuple.
        var all = AchievementDefinitions.Defs.Select(kvp =>
        {
            var type = kvp.Key;
            var (titleAr, titleEn, descAr, descEn, credits, icon) = kvp.Value;
            var ua = earnedMap.GetValueOrDefault(type);
            return new AchievementDefDto
            {
                Type = type.ToString(),
                TitleAr = titleAr,
                TitleEn = titleEn,
                DescriptionAr = descAr,
                DescriptionEn = descEn,
                RewardCredits = credits,
                Icon = icon,
                Unlocked = ua is not null,
                UnlockedAt = ua?.UnlockedAt,
                CreditsEarned = ua?.CreditsAwarded ?? 0,
            };
        }).ToList();

        // Totals come from the earned rows, so they include rows whose type no longer has a
        // definition.
        return new AchievementListDto
        {
            Items = all,
            TotalUnlocked = earned.Count,
            TotalCreditsEarned = earned.Sum(a => a.CreditsAwarded),
        };
    }

    // ── Challenges ────────────────────────────────────────────────────────────

    public async Task<ChallengeListDto> GetMemberChallengesAsync(
        Guid memberId, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;

        // Active means status Active with an end still in the future. A challenge that hasn't
        // started yet is included.
        var activeChallenges = await _db.Challenges
            .Where(c => c.Status == ChallengeStatus.Active && c.EndsAt > now)
            .ToListAsync(ct);

        var allIds = activeChallenges.Select(c => c.Id).ToList();

        // Participants are limited to the loaded challenges. ToDictionaryAsync throws if a member
        // has two rows for one challenge.
        var participants = await _db.ChallengeParticipants
            .Where(p => p.MemberId == memberId && allIds.Contains(p.ChallengeId))
            .ToDictionaryAsync(p => p.ChallengeId, ct);

        // Challenges the member hasn't joined still appear, mapped with a null participant as
        // progress 0 and "NotJoined".
        var active = activeChallenges.Select(c =>
        {
            var p = participants.GetValueOrDefault(c.Id);
            return MapChallengeProgress(c, p);
        }).ToList();

        // Recently completed (ended in last 30 days)
        var completedList = await _db.ChallengeParticipants
            .Where(p => p.MemberId == memberId && p.Status >= ParticipantStatus.Completed)
            .Join(_db.Challenges,
                p => p.ChallengeId,
                c => c.Id,
                (p, c) => new { p, c })
            .Where(x => x.c.EndsAt >= now.AddDays(-30))
            .ToListAsync(ct);

        // Completed holds participant statuses at or after Completed in enum order, for challenges
        // ending no earlier than 30 days ago. That window includes future end dates, so a running
        // challenge the member has already completed can appear in both lists.
        return new ChallengeListDto
        {
            Active = active,
            Completed = completedList.Select(x => MapChallengeProgress(x.c, x.p)).ToList(),
        };
    }

    /// <summary>
    /// A null participant means not joined. Enums are sent as their names.
    /// </summary>
    private static ChallengeProgressDto MapChallengeProgress(Challenge c, ChallengeParticipant? p) => new()
    {
        Id = c.Id,
        TitleAr = c.TitleAr,
        TitleEn = c.TitleEn,
        DescriptionAr = c.DescriptionAr,
        DescriptionEn = c.DescriptionEn,
        GoalType = c.GoalType.ToString(),
        TargetCount = c.TargetCount,
        Progress = p?.Progress ?? 0,
        RewardCredits = c.RewardCredits,
        StartsAt = c.StartsAt,
        EndsAt = c.EndsAt,
        Status = c.Status.ToString(),
        ParticipantStatus = p?.Status.ToString() ?? "NotJoined",
        IsJoined = p is not null,
    };

    // ── Referrals ─────────────────────────────────────────────────────────────

    public async Task<ReferralCodeDto> GetOrCreateReferralCodeAsync(
        Guid memberId, Guid homeGymId, CancellationToken ct = default)
    {
        // One code per member. An existing row is reused; otherwise a new code is generated and
        // saved before the stats are read.
        var existing = await _db.ReferralCodes
            .FirstOrDefaultAsync(r => r.MemberId == memberId, ct);

        if (existing is null)
        {
            var member = await _db.CloudMembers
                .FirstOrDefaultAsync(m => m.Id == memberId, ct);

            // The prefix is the first space-separated word of the full name, upper-cased, cut to 5
            // characters, then stripped to letters and digits, so "AB-CDEF" becomes "AB-CD" and
            // then "ABCD". A missing member or name, or a word with no letters or digits, gives
            // the fallback.
            var prefix = member?.FullName?.Split(' ').FirstOrDefault()?.ToUpperInvariant() ?? "CGYM";
            if (prefix.Length > 5) prefix = prefix.Substring(0, 5);
            prefix = new string(prefix.Where(char.IsLetterOrDigit).ToArray());
            if (string.IsNullOrEmpty(prefix)) prefix = "CGYM";

            string code;
            int attempts = 0;
            do
            {
                // Random.Next's upper bound is exclusive, so the suffix runs from 100 to 998.
                // After 20 clashes a second block is appended, for example ABCD123 becomes
                // ABCD123456, which widens the space of codes.
                code = prefix + Random.Shared.Next(100, 999).ToString();
                if (attempts >= 20) code += Random.Shared.Next(100, 999).ToString();
                attempts++;
            } while (await _db.ReferralCodes.AnyAsync(r => r.Code == code, ct));

            existing = new ReferralCode { MemberId = memberId, HomeGymId = homeGymId, Code = code };
            _db.ReferralCodes.Add(existing);
            // Saved here, so a new code is stored before the reward query below.
            await _db.SaveChangesAsync(ct);
        }

        // Every referral row for this member, newest first. The credit total sums only the
        // referrer side, which ProcessFirstVisitReferralsAsync sets when its wallet call succeeds.
        var rewards = await _db.ReferralRewards
            .Where(r => r.ReferrerId == memberId)
            .OrderByDescending(r => r.CreatedAt)
            .ToListAsync(ct);

        return new ReferralCodeDto
        {
            Code = existing.Code,
            TimesUsed = existing.TimesUsed,
            TimesConverted = existing.TimesConverted,
            TotalCreditsEarned = rewards.Sum(r => r.ReferrerCreditsAwarded),
            Friends = rewards.Select(r => new ReferralFriendDto
            {
                Status = r.Status.ToString(),
                JoinedAt = r.CreatedAt,
                FirstVisitAt = r.FirstVisitAt,
                CreditsEarned = r.ReferrerCreditsAwarded,
            }).ToList(),
        };
    }

    public async Task<ApiResponse<string>> ApplyReferralCodeAsync(
        Guid memberId, Guid homeGymId, string code, CancellationToken ct = default)
    {
        // Generated codes are upper case, so input is trimmed and upper-cased before the
        // exact-match lookup, and " abcd123 " matches ABCD123. A null code throws here.
        var normalised = code.Trim().ToUpperInvariant();

        // A member can only be referred once, ever
        var alreadyReferred = await _db.ReferralRewards
            .AnyAsync(r => r.RefereeMemberId == memberId, ct);
        // Any earlier referral row for this member, in any status, blocks a second code with 409.
        // This check runs before the code lookup, so an already-referred member gets 409 even for
        // an unknown code.
        if (alreadyReferred)
            return ApiResponse<string>.Fail("You have already applied a referral code", 409);

        var referral = await _db.ReferralCodes
            .FirstOrDefaultAsync(r => r.Code == normalised, ct);

        if (referral is null)
            return ApiResponse<string>.Fail("Referral code not found", 404);

        // Self-referral is refused by comparing the code's owner with the caller.
        if (referral.MemberId == memberId)
            return ApiResponse<string>.Fail("You cannot apply your own referral code", 400);

        // Starts as Joined. ProcessFirstVisitReferralsAsync pays the bonuses later and only picks
        // up rows in this status.
        _db.ReferralRewards.Add(new ReferralReward
        {
            ReferrerId = referral.MemberId,
            ReferrerGymId = referral.HomeGymId,
            RefereeMemberId = memberId,
            RefereeGymId = homeGymId,
            ReferralCode = normalised,
            Status = ReferralStatus.Joined,
        });

        // TimesUsed counts applications, while TimesConverted is raised later on the first visit.
        // This counter and the new row go out in one save.
        referral.TimesUsed++;
        referral.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
        return ApiResponse<string>.Success(normalised, "Referral code applied");
    }

    public async Task ProcessFirstVisitReferralsAsync(
        Guid memberId, Guid homeGymId, CancellationToken ct = default)
    {
        // Only Joined rows are picked up. Once this run moves them on, later calls for the same
        // member return early.
        var pending = await _db.ReferralRewards
            .Where(r => r.RefereeMemberId == memberId && r.Status == ReferralStatus.Joined)
            .ToListAsync(ct);

        if (!pending.Any()) return;

        // Config is read once per call. A bonus of zero or less skips that side's wallet call.
        var cfg = await GetRewardConfigAsync(ct);

        foreach (var r in pending)
        {
            // Status passes through FirstVisitDone to RewardPaid in memory, and only the final
            // value reaches the database at the single save below.
            r.Status = ReferralStatus.FirstVisitDone;
            r.FirstVisitAt = DateTime.UtcNow;

            // Reward the referee (new member)
            if (cfg.RefereeBonusCredits > 0)
            {
                // Each key includes the referral row id, so each side of each referral has its own
                // key, and a rerun of the same row presents the same keys.
                var idemKey = $"referral-referee:{memberId:N}:{r.Id}";
                var txResult = await _wallet.ApplyTransaction(
                    memberId, homeGymId,
                    WalletTxnType.ReferralBonus, WalletTxnDirection.Credit, cfg.RefereeBonusCredits,
                    idemKey, null, null,
                    "مكافأة الانضمام برمز الإحالة", "Referral join bonus", ct);

                // Credit fields are set only when the wallet succeeds. On failure they keep their
                // earlier values, while the status still ends as RewardPaid.
                if (txResult.IsSuccess)
                {
                    r.RefereeCreditsAwarded = cfg.RefereeBonusCredits;
                    r.RefereeTransactionId = txResult.Data?.Id;
                }
            }

            // Reward the referrer
            if (cfg.ReferrerBonusCredits > 0)
            {
                // The referrer is credited at the gym stored on the referral row, which came from
                // the code's home gym when the code was applied.
                var idemKey = $"referral-referrer:{r.ReferrerId:N}:{r.Id}";
                var txResult = await _wallet.ApplyTransaction(
                    r.ReferrerId, r.ReferrerGymId,
                    WalletTxnType.ReferralBonus, WalletTxnDirection.Credit, cfg.ReferrerBonusCredits,
                    idemKey, null, null,
                    "مكافأة إحالة صديق", "Referral bonus", ct);

                if (txResult.IsSuccess)
                {
                    r.ReferrerCreditsAwarded = cfg.ReferrerBonusCredits;
                    r.ReferrerTransactionId = txResult.Data?.Id;
                }
            }

            r.Status = ReferralStatus.RewardPaid;

            // Bump the referral code stats
            var refCode = await _db.ReferralCodes
                .FirstOrDefaultAsync(x => x.Code == r.ReferralCode, ct);
            // The code row is found by the upper-cased string stored on the referral, one query
            // per pending row. A missing code row only skips the counter.
            if (refCode is not null)
            {
                refCode.TimesConverted++;
                refCode.UpdatedAt = DateTime.UtcNow;
            }
        }

        // Must run before the achievement loop. EvaluateAchievementsAsync counts referral statuses
        // from the database, so unsaved statuses would not unlock ReferralStarter.
        await _db.SaveChangesAsync(ct);

        // Try to unlock referrer's ReferralStarter achievement
        foreach (var r in pending)
            await EvaluateAchievementsAsync(r.ReferrerId, r.ReferrerGymId, ct);
    }

    // ── Leaderboard ───────────────────────────────────────────────────────────

    public async Task<LeaderboardDto> GetMonthlyLeaderboardAsync(
        Guid requestingMemberId, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // The window starts at 00:00 UTC on the 1st and has no upper bound.
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        // Top 50 by visit count this month (across ALL gyms)
        var top = await _db.CloudAttendanceLogs
            .Where(l => l.MemberId != null && l.At >= monthStart && (l.Direction == null || l.Direction == "in"))
            .GroupBy(l => l.MemberId!.Value)
            .Select(g => new { MemberId = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .Take(50)
            .ToListAsync(ct);

        // Top 50 by check-in count. Ties keep whatever order the database returns, so equal counts
        // can swap ranks between calls.
        var memberIds = top.Select(x => x.MemberId).ToList();

        var members = await _db.CloudMembers
            .Where(m => memberIds.Contains(m.Id))
            .ToDictionaryAsync(m => m.Id, m => m.FullName, ct);

        // A member with no preference row counts as opted in, through the TryGetValue fallback
        // below.
        var preferences = await _db.MemberRewardPreferences
            .Where(p => memberIds.Contains(p.MemberId))
            .ToDictionaryAsync(p => p.MemberId, ct);

        var entries = top.Select((x, i) =>
        {
            // Rank is the 1-based position after sorting, so tied counts still get different
            // ranks.
            int rank = i + 1;
            bool isMe = x.MemberId == requestingMemberId;
            bool optIn = preferences.TryGetValue(x.MemberId, out var pref) ? pref.LeaderboardOptIn : true;
            // The real name shows for ranks 1 to 10, for the caller, or for opted-in members, so
            // opting out only hides ranks 11 to 50: an opted-out rank 23 shows "Member #23". A
            // member with no name row shows "Member".
            string display = rank <= 10 || isMe || optIn
                ? members.GetValueOrDefault(x.MemberId, "Member")
                : $"Member #{rank}";

            return new LeaderboardEntryDto
            {
                Rank = rank,
                DisplayName = display,
                VisitCount = x.Count,
                IsCurrentMember = isMe,
            };
        }).ToList();

        // Both values are null when the caller is not in the top 50.
        var myRank = entries.FirstOrDefault(e => e.IsCurrentMember)?.Rank;
        var myVisits = entries.FirstOrDefault(e => e.IsCurrentMember)?.VisitCount;

        // If not in top 50, still show current member's count
        if (myRank is null && requestingMemberId != Guid.Empty)
        {
            // Outside the top 50 the caller's count is queried with the same filters, but the rank
            // stays null. An empty Guid skips this query and leaves both values null.
            var selfCount = await _db.CloudAttendanceLogs
                .CountAsync(l => l.MemberId == requestingMemberId && l.At >= monthStart && (l.Direction == null || l.Direction == "in"), ct);
            myVisits = selfCount;
        }

        return new LeaderboardDto
        {
            Entries = entries,
            CurrentMemberRank = myRank,
            CurrentMemberVisits = myVisits,
            Month = now.Month,
            Year = now.Year,
        };
    }

    // ── Admin Config ──────────────────────────────────────────────────────────

    public async Task<RewardConfigDto> GetRewardConfigAsync(CancellationToken ct = default)
    {
        // The six reward keys are read in one query. An absent or non-numeric value falls back to
        // the defaults passed to GetLong.
        var keys = new[]
        {
            KeyCredsPer1000Steps, KeyReferrerBonus, KeyRefereeBonus,
            KeyLboard1, KeyLboard2, KeyLboard3,
        };

        // ToDictionaryAsync needs these setting keys to be unique.
        var dict = await _db.SystemSettings
            .Where(s => keys.Contains(s.Key))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        return new RewardConfigDto
        {
            CredentialPer1000Steps = GetLong(dict, KeyCredsPer1000Steps, 10),
            ReferrerBonusCredits = GetLong(dict, KeyReferrerBonus, 200),
            RefereeBonusCredits = GetLong(dict, KeyRefereeBonus, 100),
            LeaderboardTop1Credits = GetLong(dict, KeyLboard1, 500),
            LeaderboardTop2Credits = GetLong(dict, KeyLboard2, 300),
            LeaderboardTop3Credits = GetLong(dict, KeyLboard3, 100),
        };
    }

    public async Task UpdateRewardConfigAsync(
        RewardConfigWriteDto dto, CancellationToken ct = default)
    {
        // Nullable values allow partial updates: null leaves a setting untouched, and a value
        // creates or overwrites it. No range check happens here; readers treat a value of zero or
        // less as switched off.
        var updates = new List<(string Key, long? Value)>
        {
            (KeyCredsPer1000Steps, dto.CreditsPer1000Steps),
            (KeyReferrerBonus, dto.ReferrerBonusCredits),
            (KeyRefereeBonus, dto.RefereeBonusCredits),
            (KeyLboard1, dto.LeaderboardTop1Credits),
            (KeyLboard2, dto.LeaderboardTop2Credits),
            (KeyLboard3, dto.LeaderboardTop3Credits),
        };

        foreach (var (key, value) in updates)
        {
            if (value is null) continue;
            // One lookup per key. All adds and edits are saved together after the loop.
            var setting = await _db.SystemSettings.FirstOrDefaultAsync(x => x.Key == key, ct);
            if (setting is null)
                _db.SystemSettings.Add(new CloudSystemSetting { Key = key, Value = value.Value.ToString() });
            else
                setting.Value = value.Value.ToString();
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns the parsed value, or def when the key is absent or the text doesn't parse as a
    /// 64-bit integer, so "abc" gives def.
    /// </summary>
    private static long GetLong(Dictionary<string, string> dict, string key, long def) =>
        dict.TryGetValue(key, out var v) && long.TryParse(v, out var n) ? n : def;

    // ── Health / Steps ────────────────────────────────────────────────────────

    public async Task<ApiResponse<object>> ReportHealthDataAsync(
        Guid memberId, Guid homeGymId,
        HealthReportDto dto, CancellationToken ct = default)
    {
        var weekStart = DateTime.SpecifyKind(dto.WeekStartDate.Date, DateTimeKind.Utc); // a date as sent ("2026-12-06") has no kind

        // There is at most one snapshot per member and week start, so a repeat report for the same
        // week overwrites steps and source instead of adding. The date isn't moved to a Monday, so
        // the weekly job only finds it when the client sends that week's Monday.
        var snapshot = await _db.MemberHealthSnapshots
            .FirstOrDefaultAsync(s => s.MemberId == memberId && s.WeekStartDate == weekStart, ct);

        if (snapshot is null)
        {
            snapshot = new CloudMemberHealthSnapshot
            {
                MemberId = memberId,
                HomeGymId = homeGymId,
                WeekStartDate = weekStart,
                StepCount = dto.StepCount,
                Source = dto.Source,
            };
            _db.MemberHealthSnapshots.Add(snapshot);
        }
        else
        {
            // Overwriting doesn't clear RewardApplied, so steps reported after the weekly job has
            // paid this week earn nothing more.
            snapshot.StepCount = dto.StepCount;
            snapshot.Source = dto.Source;
            snapshot.UpdatedAt = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync(ct);
        return ApiResponse<object>.Success(new { message = "Health data recorded" });
    }

    // ── Background Jobs ───────────────────────────────────────────────────────

    public async Task RunDailyChallengeEvaluationAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;

        // 1. Mark expired Active challenges as Completed and distribute rewards
        var expiredChallenges = await _db.Challenges
            .Where(c => c.Status == ChallengeStatus.Active && c.EndsAt <= now)
            .ToListAsync(ct);

        foreach (var ch in expiredChallenges)
        {
            // The save before distribution is needed because DistributeChallengeRewardsAsync
            // queries the database for status Completed, so participants completed in this pass
            // must already be stored.
            await UpdateChallengeProgressForAllAsync(ch, ct);
            await _db.SaveChangesAsync(ct);
            // This status and the participants' Rewarded changes are saved by the next loop's save
            // or by the final save.
            ch.Status = ChallengeStatus.Completed;
            await DistributeChallengeRewardsAsync(ch, ct);
        }

        // 2. Update progress for all InProgress participants in still-active challenges
        var activeChallenges = await _db.Challenges
            .Where(c => c.Status == ChallengeStatus.Active && c.EndsAt > now)
            .ToListAsync(ct);

        // Running challenges only get progress updates. Completions found here are paid when the
        // challenge expires.
        foreach (var ch in activeChallenges)
        {
            await UpdateChallengeProgressForAllAsync(ch, ct);
        }

        if (expiredChallenges.Count > 0 || activeChallenges.Count > 0)
            await _db.SaveChangesAsync(ct);
    }

    private async Task DistributeChallengeRewardsAsync(Challenge ch, CancellationToken ct)
    {
        // Only participants whose status is exactly Completed are paid and then moved to Rewarded,
        // so a later call doesn't find them again.
        var completers = await _db.ChallengeParticipants
            .Where(p => p.ChallengeId == ch.Id && p.Status == ParticipantStatus.Completed)
            .ToListAsync(ct);

        foreach (var p in completers)
        {
            // One key per member and challenge.
            var idemKey = $"challenge-reward:{p.MemberId:N}:{ch.Id}";
            var txResult = await _wallet.ApplyTransaction(
                p.MemberId, p.HomeGymId,
                WalletTxnType.ChallengeReward, WalletTxnDirection.Credit, ch.RewardCredits,
                idemKey, null, null,
                $"مكافأة التحدي: {ch.TitleAr}", $"Challenge reward: {ch.TitleEn}", ct);

            // Rewarded is set whether or not the wallet call succeeded; only the transaction id
            // depends on success.
            p.Status = ParticipantStatus.Rewarded;
            p.RewardedAt = DateTime.UtcNow;
            if (txResult.IsSuccess)
                p.WalletTransactionId = txResult.Data?.Id;
        }
    }

    private async Task UpdateChallengeProgressForAllAsync(Challenge ch, CancellationToken ct)
    {
        // Only InProgress participants are recalculated, so Completed and later rows keep their
        // last progress.
        var participants = await _db.ChallengeParticipants
            .Where(p => p.ChallengeId == ch.Id && p.Status == ParticipantStatus.InProgress)
            .ToListAsync(ct);

        foreach (var p in participants)
        {
            // Each participant costs at least one query, run one after another on the shared
            // context.
            int progress = await ComputeChallengeProgressAsync(p.MemberId, ch, ct);
            p.Progress = progress;

            // Completion only goes one way. With target 10 and 12 visits, progress is stored as 12
            // and the status becomes Completed with a timestamp.
            if (progress >= ch.TargetCount && p.Status == ParticipantStatus.InProgress)
            {
                p.Status = ParticipantStatus.Completed;
                p.CompletedAt = DateTime.UtcNow;
            }

            p.UpdatedAt = DateTime.UtcNow;
        }
    }

    private async Task<int> ComputeChallengeProgressAsync(
        Guid memberId, Challenge ch, CancellationToken ct)
    {
        switch (ch.GoalType)
        {
            // Counts check-ins in the start-to-end window, including both ends.
            case ChallengeGoalType.TotalVisits:
                return await _db.CloudAttendanceLogs
                    .CountAsync(l => l.MemberId == memberId && l.At >= ch.StartsAt && l.At <= ch.EndsAt && (l.Direction == null || l.Direction == "in"), ct);

            // Distinct gyms in the window. Direction is not filtered here, so any log row for a
            // gym counts.
            case ChallengeGoalType.UniqueGymVisits:
                return await _db.CloudAttendanceLogs
                    .Where(l => l.MemberId == memberId && l.At >= ch.StartsAt && l.At <= ch.EndsAt)
                    .Select(l => l.GymId)
                    .Distinct()
                    .CountAsync(ct);

            // Only logs inside the window feed the streak, but ComputeWeekStreak anchors it at the
            // current week, not at the challenge's end.
            case ChallengeGoalType.WeeklyStreak:
                var visitDates = await _db.CloudAttendanceLogs
                    .Where(l => l.MemberId == memberId && l.At >= ch.StartsAt && l.At <= ch.EndsAt)
                    .Select(l => l.At)
                    .ToListAsync(ct);
                return ComputeWeekStreak(visitDates);

            // Unknown goal types give progress 0, so they don't complete while TargetCount is
            // positive.
            default:
                return 0;
        }
    }

    public async Task RunWeeklyActivityRewardsAsync(CancellationToken ct = default)
    {
        var cfg = await GetRewardConfigAsync(ct);
        // A rate of zero or less turns the job off.
        if (cfg.CredentialPer1000Steps <= 0) return;

        // Determine previous week start (Monday) — the just-completed week
        var now = DateTime.UtcNow;
        // (DayOfWeek + 6) % 7 is the number of days since Monday. On a Wednesday it backs up 2
        // days to this Monday, and the next line subtracts 7 more to reach last Monday.
        var thisWeekStart = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
        var weekStart = thisWeekStart.AddDays(-7);

        // Exact match on last Monday. RewardApplied stops a snapshot from being picked up twice.
        var snapshots = await _db.MemberHealthSnapshots
            .Where(s => s.WeekStartDate == weekStart
                     && !s.RewardApplied
                     && s.StepCount > 0)
            .ToListAsync(ct);

        foreach (var snap in snapshots)
        {
            // Integer division drops partial thousands: 12,345 steps at 10 per 1000 gives 12 × 10
            // = 120 credits. Under 1000 steps gives 0, and the snapshot is only marked done.
            long credits = (snap.StepCount / 1000) * cfg.CredentialPer1000Steps;
            if (credits <= 0)
            {
                snap.RewardApplied = true;
                continue;
            }

            // The key holds the member and the week start as yyyyMMdd, so there is one credit per
            // member per week.
            var idemKey = $"activity-reward:{snap.MemberId:N}:{weekStart:yyyyMMdd}";
            var txResult = await _wallet.ApplyTransaction(
                snap.MemberId, snap.HomeGymId,
                WalletTxnType.ActivityReward, WalletTxnDirection.Credit, credits,
                idemKey, null, null,
                $"مكافأة النشاط الأسبوعية ({snap.StepCount:N0} خطوة)",
                $"Weekly activity reward ({snap.StepCount:N0} steps)",
                ct);

            // Marked as applied whether or not the wallet succeeded, so later runs don't retry it.
            snap.RewardApplied = true;
            snap.CreditsAwarded = credits;
            if (txResult.IsSuccess)
                snap.WalletTransactionId = txResult.Data?.Id;
        }

        if (snapshots.Count > 0)
            await _db.SaveChangesAsync(ct);
    }

    public async Task RunMonthlyLeaderboardRewardsAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;

        // Only run on the 1st–2nd of the month to catch the previous month
        if (now.Day > 2) return;

        // Runs only on UTC days 1 and 2. The window is [1st of last month, 1st of this month), and
        // AddMonths(-1) turns January into December of the year before.
        var lastMonth = now.AddMonths(-1);
        var monthStart = new DateTime(lastMonth.Year, lastMonth.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var monthEnd = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        // Idempotency: check if already rewarded for this month
        var idemKey = $"leaderboard-reward:{lastMonth.Year}-{lastMonth.Month}";
        // A settings row keyed by the month marks a finished run. It is added only after all
        // payouts, so a run that stops midway leaves no marker, and the next run repeats using the
        // same per-rank wallet keys.
        var alreadyRun = await _db.SystemSettings.AnyAsync(s => s.Key == idemKey, ct);
        if (alreadyRun) return;

        var cfg = await GetRewardConfigAsync(ct);
        // Entry i of top3 takes tier i. Take(3) keeps top3 within the array's three entries.
        var creditTiers = new[] { cfg.LeaderboardTop1Credits, cfg.LeaderboardTop2Credits, cfg.LeaderboardTop3Credits };

        var top3 = await _db.CloudAttendanceLogs
            .Where(l => l.MemberId != null && l.At >= monthStart && l.At < monthEnd && (l.Direction == null || l.Direction == "in"))
            .GroupBy(l => l.MemberId!.Value)
            .Select(g => new { MemberId = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .Take(3)
            .ToListAsync(ct);

        for (int i = 0; i < top3.Count; i++)
        {
            // A tier of zero or less is skipped, as is a member that can't be found. The credit
            // goes to the member's GymId.
            if (creditTiers[i] <= 0) continue;

            var member = await _db.CloudMembers.FindAsync([top3[i].MemberId], ct);
            if (member is null) continue;

            // The key holds rank, member and month.
            var txKey = $"leaderboard-top{i + 1}:{top3[i].MemberId:N}:{lastMonth.Year}-{lastMonth.Month}";
            var txResult = await _wallet.ApplyTransaction(
                top3[i].MemberId, member.GymId,
                WalletTxnType.AchievementBonus, WalletTxnDirection.Credit, creditTiers[i],
                txKey, null, null,
                $"مكافأة المرتبة #{i + 1} في لوحة الشرف — {lastMonth:MMMM yyyy}",
                $"Leaderboard rank #{i + 1} reward — {lastMonth:MMMM yyyy}",
                ct);
        }

        // Mark month as processed
        _db.SystemSettings.Add(new CloudSystemSetting { Key = idemKey, Value = DateTime.UtcNow.ToString("O") });
        // Saves the month marker, so later calls this month return early.
        await _db.SaveChangesAsync(ct);
    }

    // ── Admin: Challenge CRUD ─────────────────────────────────────────────────

    public async Task<List<ChallengeDto>> ListChallengesAdminAsync(CancellationToken ct = default)
    {
        var challenges = await _db.Challenges
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(ct);

        // Participant counts come from one grouped query; a challenge with no participants gets 0
        // through GetValueOrDefault.
        var ids = challenges.Select(c => c.Id).ToList();
        var counts = await _db.ChallengeParticipants
            .Where(p => ids.Contains(p.ChallengeId))
            .GroupBy(p => p.ChallengeId)
            .Select(g => new { ChallengeId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ChallengeId, x => x.Count, ct);

        return challenges.Select(c => MapChallenge(c, counts.GetValueOrDefault(c.Id))).ToList();
    }

    public async Task<ApiResponse<ChallengeDto>> CreateChallengeAsync(
        ChallengeWriteDto dto, CancellationToken ct = default)
    {
        // Checks a non-blank TitleAr, a positive target and an end after the start. RewardCredits
        // and Status are not checked.
        if (string.IsNullOrWhiteSpace(dto.TitleAr))
            return ApiResponse<ChallengeDto>.Fail("TitleAr is required", 400);
        if (dto.TargetCount <= 0)
            return ApiResponse<ChallengeDto>.Fail("TargetCount must be positive", 400);
        if (dto.EndsAt <= dto.StartsAt)
            return ApiResponse<ChallengeDto>.Fail("EndsAt must be after StartsAt", 400);

        var ch = new Challenge
        {
            TitleAr = dto.TitleAr.Trim(),
            TitleEn = dto.TitleEn?.Trim() ?? string.Empty,
            DescriptionAr = dto.DescriptionAr,
            DescriptionEn = dto.DescriptionEn,
            GoalType = dto.GoalType,
            TargetCount = dto.TargetCount,
            StartsAt = dto.StartsAt,
            EndsAt = dto.EndsAt,
            RewardCredits = dto.RewardCredits,
            Status = dto.Status,
        };

        _db.Challenges.Add(ch);
        await _db.SaveChangesAsync(ct);

        // A new challenge has no participants yet, so the count is 0, returned with status 201.
        return ApiResponse<ChallengeDto>.Success(MapChallenge(ch, 0), "Challenge created", 201);
    }

    public async Task<ApiResponse<ChallengeDto>> UpdateChallengeAsync(
        Guid id, ChallengeWriteDto dto, CancellationToken ct = default)
    {
        var ch = await _db.Challenges.FindAsync([id], ct);
        if (ch is null) return ApiResponse<ChallengeDto>.Fail("Challenge not found", 404);

        // Fields follow different update rules. Null titles keep their old values, TargetCount
        // changes only when positive and RewardCredits only when not negative. Descriptions, goal
        // type, dates and status are always overwritten, and the order of the dates isn't checked
        // here.
        ch.TitleAr = dto.TitleAr?.Trim() ?? ch.TitleAr;
        ch.TitleEn = dto.TitleEn?.Trim() ?? ch.TitleEn;
        ch.DescriptionAr = dto.DescriptionAr;
        ch.DescriptionEn = dto.DescriptionEn;
        ch.GoalType = dto.GoalType;
        if (dto.TargetCount > 0) ch.TargetCount = dto.TargetCount;
        ch.StartsAt = dto.StartsAt;
        ch.EndsAt = dto.EndsAt;
        if (dto.RewardCredits >= 0) ch.RewardCredits = dto.RewardCredits;
        ch.Status = dto.Status;
        ch.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);

        // Counts participants in any status.
        var count = await _db.ChallengeParticipants
            .CountAsync(p => p.ChallengeId == id, ct);

        return ApiResponse<ChallengeDto>.Success(MapChallenge(ch, count));
    }

    public async Task<ApiResponse<bool>> DeleteChallengeAsync(Guid id, CancellationToken ct = default)
    {
        var ch = await _db.Challenges.FindAsync([id], ct);
        if (ch is null) return ApiResponse<bool>.Fail("Challenge not found", 404);

        // Soft-delete — don't lose participation data
        ch.IsDeleted = true;
        ch.DeletedAt = DateTime.UtcNow;
        // Cancelled keeps the challenge out of the Active queries used by the member views and the
        // daily job.
        ch.Status = ChallengeStatus.Cancelled;
        await _db.SaveChangesAsync(ct);

        return ApiResponse<bool>.Success(true, "Challenge cancelled");
    }

    public async Task<List<object>> ListChallengeParticipantsAsync(
        Guid challengeId, CancellationToken ct = default)
    {
        // Ordered by progress, highest first. A member with no name row shows a dash.
        var rows = await _db.ChallengeParticipants
            .Where(p => p.ChallengeId == challengeId)
            .OrderByDescending(p => p.Progress)
            .ToListAsync(ct);

        var memberIds = rows.Select(p => p.MemberId).ToList();
        var members = await _db.CloudMembers
            .Where(m => memberIds.Contains(m.Id))
            .ToDictionaryAsync(m => m.Id, m => m.FullName, ct);

        // Anonymous objects are boxed to object, so the caller serialises these property names as
        // they stand.
        return rows.Select(p => (object)new
        {
            p.MemberId,
            MemberName = members.GetValueOrDefault(p.MemberId, "—"),
            p.Progress,
            Status = p.Status.ToString(),
            p.CompletedAt,
            p.RewardedAt,
        }).ToList();
    }

    /// <summary>
    /// Admin view of a challenge. Enums are sent as their names and the participant count comes
    /// from the caller.
    /// </summary>
    private static ChallengeDto MapChallenge(Challenge c, int participantCount) => new()
    {
        Id = c.Id,
        TitleAr = c.TitleAr,
        TitleEn = c.TitleEn,
        DescriptionAr = c.DescriptionAr,
        DescriptionEn = c.DescriptionEn,
        GoalType = c.GoalType.ToString(),
        TargetCount = c.TargetCount,
        StartsAt = c.StartsAt,
        EndsAt = c.EndsAt,
        RewardCredits = c.RewardCredits,
        Status = c.Status.ToString(),
        ParticipantCount = participantCount,
        CreatedAt = c.CreatedAt,
    };
}
