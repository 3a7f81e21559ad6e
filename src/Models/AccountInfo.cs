namespace VoxelLauncher.Models;

/// <summary>NextUsernameChangeAt and SkinUrl (an absolute URL) are null when there is none.</summary>
public sealed record AccountInfo(
    string Username,
    string Email,
    bool HasGameKey,
    bool CanChangeUsername,
    DateTimeOffset? NextUsernameChangeAt,
    string? SkinUrl);
