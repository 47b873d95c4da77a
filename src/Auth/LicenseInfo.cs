/*
 * Describes what a license allows as a value record, with three preset builders (Free, Pro,
 * Trial); a limit of -1 means no cap.
 */
namespace DbTools.Auth;

/// <summary>
/// Holds the resolved license state for this Polystudio instance.
/// </summary>
/// <param name="MaxUsers">Max operator accounts for this license. -1 = unlimited.</param>
public record LicenseInfo(
    LicenseTier Tier,
    string?     LicensedTo,
    DateTime?   ExpiresAt,
    int         MaxConnectors,
    int         MaxDashboards,
    bool        AiEnabled,
    int         TrialDaysLeft = 0,
    int         MaxUsers      = -1)
{
    /// <summary>
    /// One shared instance, built once. Because it omits MaxUsers, Free gets the default of -1 and
    /// so has no user cap, while connectors stay capped at 2.
    /// </summary>
    public static LicenseInfo Free { get; } = new(
        Tier:           LicenseTier.Free,
        LicensedTo:     null,
        ExpiresAt:      null,
        MaxConnectors:  2,
        MaxDashboards:  1,
        AiEnabled:      false);

    /// <summary>Pro license. Unlimited resources; AI on.</summary>
    public static LicenseInfo Pro(string? licensedTo, DateTime? expiresAt) => new(
        Tier:           LicenseTier.Pro,
        LicensedTo:     licensedTo,
        ExpiresAt:      expiresAt,
        MaxConnectors:  -1,
        MaxDashboards:  -1,
        AiEnabled:      true,
        TrialDaysLeft:  0,
        MaxUsers:       1);     // 1 person

    /// <summary>
    /// ExpiresAt is computed from the current UTC time on each call, so a 14-day trial made at noon
    /// expires at noon 14 days later. daysLeft is not checked, so zero or a negative value gives an
    /// expiry at or before now.
    /// </summary>
    public static LicenseInfo Trial(int daysLeft) => new(
        Tier:           LicenseTier.Trial,
        LicensedTo:     null,
        ExpiresAt:      DateTime.UtcNow.AddDays(daysLeft),
        MaxConnectors:  -1,
        MaxDashboards:  -1,
        AiEnabled:      true,
        TrialDaysLeft:  daysLeft,
        MaxUsers:       -1);
}
