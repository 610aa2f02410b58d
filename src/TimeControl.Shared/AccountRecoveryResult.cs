/*
 * Three name lists from AccountRecovery: re-enabled, skipped as never-disable, and failed.
 */
namespace TimeControl.Shared;

public sealed record AccountRecoveryResult(
    IReadOnlyList<string> Recovered,
    IReadOnlyList<string> SkippedProtected,
    IReadOnlyList<string> Failed);
