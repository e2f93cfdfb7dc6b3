/*
 * Holds a fixed lookup table that maps each listed achievement type to its display texts in Arabic
 * and English, the credits it awards and an icon name. Callers read an entry by achievement type,
 * and the table is built once, when the class is first used, and then shared by all callers.
 */
using Microsoft.EntityFrameworkCore;
using CloudServer.Data;
using CloudServer.Models.Entities;

namespace CloudServer.Services;

/// <summary>
/// Static definitions of every achievement, with Arabic and English texts,
/// reward points and icon name.
/// </summary>
internal static class AchievementDefinitions
{
    /// <summary>
    /// Each tuple holds, in order, the Arabic title, English title, Arabic description, English
    /// description, reward credits and icon, and the rewards here run from 50 to 500 credits.
    /// Entries are added through the indexer, so a repeated key would silently replace the earlier
    /// entry instead of throwing. Reading a type that has no entry through the indexer throws
    /// KeyNotFoundException, while TryGetValue returns false instead.
    /// </summary>
    public static readonly Dictionary<AchievementType, (string TitleAr, string TitleEn, string DescAr, string DescEn, long RewardCredits, string Icon)> Defs =
        new()
        {
            [AchievementType.FirstVisit] = ("الزيارة الأولى", "First Visit", "زيارتك الأولى للصالة", "Your very first gym visit", 50, "star"),
            [AchievementType.TenVisits] = ("10 زيارات", "10 Visits", "أتممت ١٠ زيارات", "Completed 10 gym visits", 100, "award"),
            [AchievementType.FiftyVisits] = ("50 زيارة", "50 Visits", "أتممت ٥٠ زيارة — واو!", "Completed 50 visits — impressive!", 250, "zap"),
            [AchievementType.OneHundredVisits] = ("١٠٠ زيارة", "100 Visits", "مئة زيارة! أنت بطل حقيقي", "100 visits! You're a true champion", 500, "trophy"),
            [AchievementType.WeekStreak3] = ("٣ أسابيع متواصلة", "3-Week Streak", "زيارة واحدة على الأقل كل أسبوع لـ ٣ أسابيع", "At least one visit each week for 3 weeks", 100, "flame"),
            [AchievementType.WeekStreak4] = ("شهر كامل", "Full Month", "٤ أسابيع متواصلة", "4 consecutive weeks of visits", 150, "calendar"),
            [AchievementType.WeekStreak8] = ("شهران متواصلان", "2-Month Streak", "٨ أسابيع متواصلة — نظام مثالي!", "8 consecutive weeks — perfect routine!", 300, "activity"),
            [AchievementType.NightOwl] = ("البومة الليلية", "Night Owl", "٥ زيارات بعد الساعة ٩ مساءً", "5 visits after 9 PM", 75, "moon"),
            [AchievementType.EarlyBird] = ("الطائر المبكر", "Early Bird", "٥ زيارات قبل الساعة ٧ صباحاً", "5 visits before 7 AM", 75, "sunrise"),
            [AchievementType.MultiGymExplorer] = ("مستكشف الصالات", "Multi-Gym Explorer", "زيارة ٣ صالات مختلفة في الشبكة", "Visit 3 different gyms in the network", 100, "map-pin"),
            [AchievementType.ReferralStarter] = ("سفير valvoVio", "valvoVio Ambassador", "قدّم صديقاً وأكمل زيارته الأولى", "Refer a friend who completes their first visit", 100, "users"),
        };
}
