/*
 * Sets VOXEL2_API_BASE to a base with no trailing slash, checks that resolving a relative path
 * keeps the last segment, and restores the fixture's value in finally, since the collection shares
 * the process environment.
 */
namespace VoxelLauncher.Tests;

[Collection(ServiceCollection.Name)]
public sealed class LauncherConfigurationTests
{
    [Fact]
    public void BaseWithoutTrailingSlashKeepsItsLastSegment()
    {
        string? previous = Environment.GetEnvironmentVariable("VOXEL2_API_BASE");
        Environment.SetEnvironmentVariable("VOXEL2_API_BASE", "http://127.0.0.1:5080/api/v1");
        try
        {
            // Plain Uri resolution against ".../api/v1" would replace "v1" and give
            // ".../api/auth/login", so this passes only if ApiBaseUri ends in a slash.
            Assert.Equal(
                "http://127.0.0.1:5080/api/v1/auth/login",
                new Uri(LauncherConfiguration.ApiBaseUri, "auth/login").AbsoluteUri);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VOXEL2_API_BASE", previous);
        }
    }
}
