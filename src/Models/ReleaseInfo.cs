namespace VoxelLauncher.Models;

/// <summary>Url is the absolute URL of the release's zip archive.</summary>
public sealed record ReleaseInfo(string Version, string Url);
