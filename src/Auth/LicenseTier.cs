/*
 * License tiers with fixed integer values, plus role name constants.
 */
namespace DbTools.Auth;

public enum LicenseTier
{
    Free  = 0,
    Trial = 1,
    Pro   = 2,
}

public static class AppRoles
{
    public const string Admin = "admin";
    public const string User  = "user";
}
