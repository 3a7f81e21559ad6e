namespace VoxelLauncher.Models;

/// <summary>RefreshToken is null unless the sign-in asked to be remembered.</summary>
public sealed record AuthenticationResponse(string AccessToken, string? RefreshToken, AccountInfo Account);
