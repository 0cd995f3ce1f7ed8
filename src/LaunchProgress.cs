/*
 * Immutable progress snapshot: stage, detail text and optional percent.
 */
namespace RPLauncher;

public sealed record LaunchProgress(string Stage, string Detail, double? Percent);
