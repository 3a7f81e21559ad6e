namespace VoxelLauncher.Models;

/// <summary>Release is null when nothing has been published.</summary>
public sealed record LauncherManifest(ReleaseInfo? Release, RuntimeInfo Runtime);
