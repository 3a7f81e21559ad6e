using System.IO;

namespace VoxelLauncher.Services;

/// <summary>
/// Keeps the remembered refresh token in the Voxel2 folder beside the launcher log. No file means
/// no token is remembered.
/// </summary>
public sealed class CredentialStore
{
    private readonly string path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Voxel2",
        "refresh-token");

    public string? ReadRefreshToken()
    {
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    public void SaveRefreshToken(string refreshToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, refreshToken);
    }

    public void DeleteRefreshToken()
    {
        // File.Delete throws when the Voxel2 folder itself is missing.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
