/*
 * Keeps the game and the Java runtime in two folders under the per-user Voxel2 folder, and
 * compares each folder's version.txt with the manifest to decide whether to download. Both
 * installs go through InstallArchiveAsync, which streams the zip beside the folder while reporting
 * progress, extracts it over the old files and deletes it afterwards. LaunchGame needs the
 * javaw.exe path from EnsureJavaAsync and an installed game, because voxel2.jar is found relative
 * to the game folder.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using VoxelLauncher.Models;

namespace VoxelLauncher.Services;

/// <summary>
/// Installs the game and its Java runtime into the Voxel2 folder and starts the game. Each folder
/// holds its archive extracted, with version.txt written last, so a folder whose version.txt
/// matches is complete.
/// </summary>
public sealed class GameInstaller : IDisposable
{
    /// <summary>
    /// This client has no base address and sends no access token, because the archive URLs are
    /// absolute.
    /// </summary>
    private readonly HttpClient http = new();
    private readonly string gameFolder;
    private readonly string runtimeFolder;

    public GameInstaller()
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Voxel2");
        gameFolder = Path.Combine(root, "game");
        runtimeFolder = Path.Combine(root, "runtime");
    }

    public async Task<bool> IsReleaseInstalledAsync(
        ReleaseInfo release,
        CancellationToken cancellationToken)
    {
        // A missing version.txt reads as null, which never equals a version. A game that was never
        // installed, or whose extraction stopped part-way, therefore counts as not installed.
        return await ReadInstalledVersionAsync(gameFolder, cancellationToken) == release.Version;
    }

    public Task InstallGameAsync(
        ReleaseInfo release,
        IProgress<LauncherProgress> progress,
        CancellationToken cancellationToken)
    {
        return InstallArchiveAsync(
            "Voxel 2 " + release.Version,
            release.Url,
            release.Version,
            gameFolder,
            progress,
            cancellationToken);
    }

    /// <summary>Downloads the runtime only when its installed version differs.</summary>
    public async Task<string> EnsureJavaAsync(
        RuntimeInfo runtime,
        IProgress<LauncherProgress> progress,
        CancellationToken cancellationToken)
    {
        // Example: an installed "17" and a manifest "21" differ, so the new runtime is extracted
        // over the old one. Equal versions skip the download.
        if (await ReadInstalledVersionAsync(runtimeFolder, cancellationToken) != runtime.Version)
        {
            await InstallArchiveAsync(
                "Java " + runtime.Version,
                runtime.Url,
                runtime.Version,
                runtimeFolder,
                progress,
                cancellationToken);
        }

        // The path is returned whether or not the file exists. A runtime without bin/javaw.exe
        // only fails when Process.Start runs.
        return Path.Combine(runtimeFolder, "bin", "javaw.exe");
    }

    /// <summary>Starts the game from its folder and does not wait for it.</summary>
    public void LaunchGame(string java, string ticket, Uri apiBaseUri)
    {
        // The arguments go in as a list, so a ticket or URL needs no quoting. Disposing the
        // Process object only releases its handle, and the game keeps running.
        var startInfo = new ProcessStartInfo(
            java,
            ["-jar", "voxel2.jar", "--ticket", ticket, "--api", apiBaseUri.AbsoluteUri])
        {
            WorkingDirectory = gameFolder,
        };
        using Process? game = Process.Start(startInfo);
    }

    public void Dispose()
    {
        http.Dispose();
    }

    private static async Task<string?> ReadInstalledVersionAsync(
        string folder,
        CancellationToken cancellationToken)
    {
        string path = Path.Combine(folder, "version.txt");
        return File.Exists(path)
            ? (await File.ReadAllTextAsync(path, cancellationToken)).Trim()
            : null;
    }

    /// <summary>
    /// The one download-and-extract path for the game and the runtime. A failed download becomes
    /// an IOException that names what failed.
    /// </summary>
    private async Task InstallArchiveAsync(
        string name,
        string url,
        string version,
        string folder,
        IProgress<LauncherProgress> progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        // Example: the game folder ".../Voxel2/game" downloads to ".../Voxel2/game.zip", which
        // sits outside the folder being extracted into.
        string archive = folder + ".zip";
        // The finally block removes the zip after success, failure or cancellation. File.Delete
        // does nothing when the request failed before the file was created.
        try
        {
            try
            {
                using HttpResponseMessage response = await http.GetAsync(
                    url,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
                // Because of ResponseHeadersRead above, the body streams to disk instead of being
                // buffered. A non-success status throws HttpRequestException here, which the catch
                // turns into an IOException.
                response.EnsureSuccessStatusCode();
                long? length = response.Content.Headers.ContentLength;
                await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using FileStream target = File.Create(archive);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    // One report is made per buffer read. Example: 40,960,000 of 81,920,000 bytes
                    // gives 50. A Content-Length that is missing or 0 makes length > 0 false, so
                    // progress shows as indeterminate.
                    progress.Report(length > 0
                        ? new LauncherProgress($"Downloading {name}...", received * 100.0 / length.Value, false)
                        : new LauncherProgress($"Downloading {name}...", 0, true));
                }
            }
            catch (HttpRequestException ex)
            {
                throw new IOException($"Downloading {name} failed: {ex.Message}", ex);
            }

            progress.Report(new LauncherProgress($"Extracting {name}...", 0, true));
            string versionFile = Path.Combine(folder, "version.txt");
            // version.txt is removed before extracting, so a failed extraction leaves a folder
            // that reads as not installed.
            File.Delete(versionFile);
            // Overwriting replaces files from the earlier version, but files that the new archive
            // no longer contains stay in place.
            await ZipFile.ExtractToDirectoryAsync(
                archive,
                folder,
                overwriteFiles: true,
                cancellationToken);
            await File.WriteAllTextAsync(versionFile, version, cancellationToken);
        }
        finally
        {
            File.Delete(archive);
        }
    }
}
