namespace VoxelLauncher.Models;

/// <summary>Url is the absolute URL of the Java runtime's zip archive.</summary>
public sealed record RuntimeInfo(string Version, string Url);
