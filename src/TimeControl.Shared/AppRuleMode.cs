/*
 * The three ways an app rule can use its time windows to block or allow an app.
 */
namespace TimeControl.Shared;

public enum AppRuleMode
{
    AlwaysBlocked,
    BlockedDuringWindows,
    AllowedOnlyDuringWindows,
}
