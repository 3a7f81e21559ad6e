/*
 * Resolves the API base address from an environment variable, trimmed, or a built-in default when
 * it is unset or blank.
 */
namespace VoxelLauncher;

public static class LauncherConfiguration
{
    public static Uri ApiBaseUri
    {
        get
        {
            string? value = Environment.GetEnvironmentVariable("VOXEL2_API_BASE");
            string normalized = string.IsNullOrWhiteSpace(value)
                ? "https://launcher.example/api/v1/"
                : value.Trim();
            // Without a trailing slash, resolving a relative URI against this base would drop its
            // last segment.
            if (!normalized.EndsWith('/'))
            {
                normalized += "/";
            }

            return new Uri(normalized, UriKind.Absolute);
        }
    }
}
