/*
 * Drives GameInstaller end to end against the local service set up by the shared fixture. One test
 * signs in, fetches the manifest, installs the release, ensures the Java runtime and launches the
 * game, checking the files and progress reports at each step. The other test checks that a release
 * whose archive cannot be fetched throws and is not recorded as installed. Every report goes
 * straight into one list, so assertions can read it right after each awaited call.
 */
using VoxelLauncher.Models;
using VoxelLauncher.Services;

namespace VoxelLauncher.Tests;

[Collection(ServiceCollection.Name)]
public sealed class GameInstallerTests(ServiceFixture service) : IDisposable
{
    private readonly ApiClient api = new(LauncherConfiguration.ApiBaseUri);
    private readonly GameInstaller installer = new();
    private readonly List<LauncherProgress> reports = [];

    public void Dispose()
    {
        api.Dispose();
        installer.Dispose();
    }

    [Fact]
    public async Task InstallThenLaunch()
    {
        await service.SignInNewAccountAsync(api);
        LauncherManifest manifest = await api.GetManifestAsync(CancellationToken.None);
        var progress = new SynchronousProgress(reports);

        Assert.False(await installer.IsReleaseInstalledAsync(manifest.Release!, CancellationToken.None));
        await installer.InstallGameAsync(manifest.Release!, progress, CancellationToken.None);
        Assert.True(await installer.IsReleaseInstalledAsync(manifest.Release!, CancellationToken.None));
        Assert.Contains(reports, report => !report.IsIndeterminate && report.Percent == 100);
        // Reaching 100 percent is not the end of the install: the final report switches back to
        // indeterminate.
        Assert.True(reports[^1].IsIndeterminate);

        string java = await installer.EnsureJavaAsync(manifest.Runtime, progress, CancellationToken.None);
        // The path has the shape root/runtime/bin/javaw.exe, so the three ".." steps lead to bin,
        // then runtime, then root.
        string root = Path.GetFullPath(Path.Combine(java, "..", "..", ".."));
        Assert.Equal(Path.Combine(root, "runtime", "bin", "javaw.exe"), java);
        Assert.Equal(manifest.Runtime.Version, File.ReadAllText(Path.Combine(root, "runtime", "version.txt")));
        Assert.True(File.Exists(Path.Combine(root, "game", "voxel2.jar")));

        string launchFile = Path.Combine(root, "game", "launch.txt");
        installer.LaunchGame(java, "test-ticket", LauncherConfiguration.ApiBaseUri);
        // The launched process writes launch.txt in its own time, so this polls up to 50 times at
        // 100 ms (about 5 seconds) until the file exists and is non-empty.
        for (int wait = 0; wait < 50 && !(File.Exists(launchFile) && new FileInfo(launchFile).Length > 0); wait++)
        {
            await Task.Delay(100);
        }

        // Each launch argument appears on its own line of the file, in order.
        Assert.Equal(
            ["-jar", "voxel2.jar", "--ticket", "test-ticket", "--api", LauncherConfiguration.ApiBaseUri.AbsoluteUri],
            File.ReadAllLines(launchFile));
    }

    [Fact]
    public async Task MissingArchiveIsAnIOExceptionAndNotInstalled()
    {
        // The archive URL resolves under the API base to a file the service has no reason to
        // serve.
        var release = new ReleaseInfo(
            "0.0.0-missing",
            new Uri(LauncherConfiguration.ApiBaseUri, "files/missing.zip").AbsoluteUri);

        await Assert.ThrowsAsync<IOException>(() => installer.InstallGameAsync(
            release,
            new SynchronousProgress(reports),
            CancellationToken.None));
        // A failed install must leave nothing that makes the release look installed.
        Assert.False(await installer.IsReleaseInstalledAsync(release, CancellationToken.None));
    }

    /// <summary>Collects reports as they are made; Progress&lt;T&gt; would post them later.</summary>
    private sealed class SynchronousProgress(List<LauncherProgress> reports) : IProgress<LauncherProgress>
    {
        public void Report(LauncherProgress value)
        {
            reports.Add(value);
        }
    }
}
