/*
 * Describes an installed application by display name, executable name and optional path; Source
 * defaults to "start-menu".
 */
namespace TimeControl.Shared;

public sealed class InstalledAppInfo
{
    public required string DisplayName { get; init; }
    public required string ExecutableName { get; init; }
    public string? ExecutablePath { get; init; }
    public string Source { get; init; } = "start-menu";
}
