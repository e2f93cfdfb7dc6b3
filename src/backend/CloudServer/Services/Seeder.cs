/*
 * Seeds the database's baseline rows: Identity roles, three subscription plans plus a desktop
 * plan, four credit packages and one super-admin account. Each method checks what already exists
 * before inserting, so startup can call them on every launch. Order matters in two places:
 * EnsurePlans inserts nothing once any plan exists, so on an empty table it must run before
 * EnsureDesktopPlan. EnsureSuperAdmin assigns the SuperAdmin role, which Identity can do only
 * after that role exists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace CloudServer.Services
{
    public static class Seeder
    {
        /// <summary>
        /// Creates only the names in CloudRoles.All that are missing, so a name added to that list
        /// later is created on the next run.
        /// </summary>
        public static async Task EnsureRoles(RoleManager<CloudRole> roles)
        {
            foreach (var name in CloudRoles.All)
            {
                if (!await roles.RoleExistsAsync(name))
                    await roles.CreateAsync(new CloudRole { Name = name });
            }
        }

        public static async Task EnsurePlans(CloudDb db)
        {
            // All-or-nothing guard: one existing plan of any code, the desktop-licensed one
            // included, skips the whole set. Edits made here never reach a database that already
            // has plans.
            if (await db.SubscriptionPlans.AnyAsync()) return;
            db.SubscriptionPlans.AddRange(new[]
            {
                new SubscriptionPlan {
                    // Feature flags are stored as a JSON string array, and each tier repeats the
                    // lower tier's flags before adding its own: Basic has 2, Professional 6 and
                    // Enterprise 9.
                    Code = "basic", Name = "Basic", Description = "Single branch, lightweight gyms.",
                    MaxBranches = 1, MaxInstallations = 1, MaxMembers = 300, MaxDevices = 2, MaxOwnerUsers = 2,
                    FeatureFlagsJson = JsonConvert.SerializeObject(new[]{
                        "members", "attendance"
                    }),
                    AnnualPrice = 240m
                },
                new SubscriptionPlan {
                    Code = "professional", Name = "Professional", Description = "Multi-branch with reporting and access control.",
                    MaxBranches = 5, MaxInstallations = 5, MaxMembers = 2000, MaxDevices = 10, MaxOwnerUsers = 8,
                    FeatureFlagsJson = JsonConvert.SerializeObject(new[]{
                        "members", "attendance", "access_control",
                        "reports", "notifications", "cloud_sync"
                    }),
                    AnnualPrice = 720m
                },
                new SubscriptionPlan {
                    Code = "enterprise", Name = "Enterprise", Description = "Unlimited branches, full feature set, priority support.",
                    MaxBranches = 100, MaxInstallations = 100, MaxMembers = 100000, MaxDevices = 500, MaxOwnerUsers = 100,
                    FeatureFlagsJson = JsonConvert.SerializeObject(new[]{
                        "members", "attendance", "access_control",
                        "reports", "notifications", "cloud_sync",
                        "advanced_analytics", "api_integrations", "priority_support"
                    }),
                    AnnualPrice = 2400m
                },
            });
            await db.SaveChangesAsync();
        }

        /// <summary>A desktop instance's plan once it runs on a cloud licence (DesktopController.Setup): the limits are the lease's.</summary>
        public static async Task EnsureDesktopPlan(CloudDb db)
        {
            // Checks only its own code, so the row is still added to a database that already holds
            // the tiered plans. Limits, price and flags are not set here and keep the entity's
            // defaults.
            if (await db.SubscriptionPlans.AnyAsync(p => p.Code == "desktop-licensed")) return;
            db.SubscriptionPlans.Add(new SubscriptionPlan {
                Code = "desktop-licensed", Name = "Desktop (licensed)", Description = "Local copy of a gym licensed by the cloud; its limits come with the licence."
            });
            await db.SaveChangesAsync();
        }

        public static async Task EnsureCreditPackages(CloudDb db)
        {
            try
            {
                // Only the existence check is inside the try, so a missing table ends seeding
                // quietly. A failure during the insert below still throws.
                if (await db.CreditPackages.AnyAsync())
                    return;
            }
            catch (Npgsql.PostgresException ex) when (ex.SqlState == "42P01")
            {
                // The table does not exist yet; seed once it does.
                return;
            }
            // Each code's suffix is the package's total credits: POPULAR_120 is Credits 100 plus
            // BonusCredits 20, which makes 120, and ELITE_700 is 550 plus 150. SortOrder steps by
            // 10, and only POPULAR_120 is featured.
            db.CreditPackages.AddRange(new[]
            {
                new CloudCreditPackage { Code = "STARTER_50", NameEn = "Starter", NameAr = "البداية",
                    DescriptionEn = "Try the network — 50 credits", DescriptionAr = "جرّب الشبكة — 50 رصيد",
                    Credits = 50, BonusCredits = 0, PriceIqd = 5_000m, IsActive = true, SortOrder = 10 },
                new CloudCreditPackage { Code = "POPULAR_120", NameEn = "Popular", NameAr = "الأكثر شعبية",
                    DescriptionEn = "100 credits + 20 bonus", DescriptionAr = "100 رصيد + 20 إضافي",
                    Credits = 100, BonusCredits = 20, PriceIqd = 10_000m, IsActive = true, IsFeatured = true, SortOrder = 20 },
                new CloudCreditPackage { Code = "PRO_300", NameEn = "Pro", NameAr = "الاحترافي",
                    DescriptionEn = "250 credits + 50 bonus", DescriptionAr = "250 رصيد + 50 إضافي",
                    Credits = 250, BonusCredits = 50, PriceIqd = 24_000m, IsActive = true, SortOrder = 30 },
                new CloudCreditPackage { Code = "ELITE_700", NameEn = "Elite", NameAr = "النخبة",
                    DescriptionEn = "550 credits + 150 bonus", DescriptionAr = "550 رصيد + 150 إضافي",
                    Credits = 550, BonusCredits = 150, PriceIqd = 50_000m, IsActive = true, SortOrder = 40 },
            });
            await db.SaveChangesAsync();
        }

        public static async Task EnsureSuperAdmin(UserManager<CloudUser> users, IConfiguration cfg, IWebHostEnvironment env)
        {
            // Read SuperAdmin credentials from environment variables with fallback to configuration.
            // In production (non-Development), these environment variables must be set.
            var email = Environment.GetEnvironmentVariable("CLOUD_SUPERADMIN_EMAIL")
                        ?? Environment.GetEnvironmentVariable("SUPER_ADMIN_EMAIL")
                        ?? cfg["SuperAdmin:Email"];
            // Email and password fall back independently, in this order: the primary variable,
            // then the alias, then the SuperAdmin config section. The two values may therefore
            // come from different sources.
            var password = Environment.GetEnvironmentVariable("CLOUD_SUPERADMIN_PASSWORD")
                           ?? Environment.GetEnvironmentVariable("SUPER_ADMIN_PASSWORD")
                           ?? cfg["SuperAdmin:Password"];

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                if (!env.IsDevelopment())
                {
                    throw new InvalidOperationException(
                        "CLOUD_SUPERADMIN_EMAIL and CLOUD_SUPERADMIN_PASSWORD must be set in non-Development environments. " +
                        "(Aliases SUPER_ADMIN_EMAIL / SUPER_ADMIN_PASSWORD are also accepted.) " +
                        "Set these environment variables before starting the application.");
                }

                // Development fallback
                email ??= "superadmin@gym-cloud.example";
                // ??= fills only a value that is null, so a configured email with no password
                // keeps that email and takes only the fallback password.
                password ??= "ChangeMe!2026";
            }

            var existing = await users.FindByEmailAsync(email);
            if (existing != null)
            {
                if (!await users.IsInRoleAsync(existing, "SuperAdmin"))
                    await users.AddToRoleAsync(existing, "SuperAdmin");
                // The configured password wins: if the stored one differs, it is replaced through
                // a reset token, so changing the variable and restarting rotates the credential.
                // Role and password are the only things repaired on an existing account.
                if (!await users.CheckPasswordAsync(existing, password))
                {
                    var resetToken = await users.GeneratePasswordResetTokenAsync(existing);
                    var rotated = await users.ResetPasswordAsync(existing, resetToken, password);
                    // A failed reset stops startup rather than silently keeping the old
                    // credential.
                    if (!rotated.Succeeded)
                        throw new InvalidOperationException("Configured super-admin credential rotation failed.");
                }
                return;
            }

            // A new account starts email-confirmed and active, with Scope "super_admin" in
            // addition to the SuperAdmin role given below.
            var user = new CloudUser
            {
                UserName = email, Email = email, FullName = "Super Admin",
                Scope = "super_admin", EmailConfirmed = true, IsActive = true,
            };
            var result = await users.CreateAsync(user, password);
            // If creation fails, no role is assigned, and all Identity errors are joined into one
            // message.
            if (!result.Succeeded)
                throw new Exception("Failed to seed super admin: " + string.Join("; ", result.Errors.Select(e => e.Description)));
            await users.AddToRoleAsync(user, "SuperAdmin");
        }
    }
}
