using Microsoft.AspNetCore.Builder;
using VoxelLauncher.Models;
using VoxelLauncher.Services;
using VoxelService;

namespace VoxelLauncher.Tests;

/// <summary>
/// Starts the stand-in Voxel 2 service once for all tests, points VOXEL2_API_BASE at it, and gives
/// the launcher's files a new empty folder (LocalApplicationData follows XDG_DATA_HOME on Linux).
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    private WebApplication? service;
    private DirectoryInfo? dataHome;
    private int accounts;

    public async Task InitializeAsync()
    {
        dataHome = Directory.CreateTempSubdirectory("voxel-launcher-tests-");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome.FullName);
        service = VoxelServiceApp.Build(["--urls", "http://127.0.0.1:0"]);
        await service.StartAsync();
        Environment.SetEnvironmentVariable("VOXEL2_API_BASE", service.Urls.First() + "/api/v1/");
    }

    public async Task DisposeAsync()
    {
        await service!.DisposeAsync();
        dataHome!.Delete(recursive: true);
    }

    /// <summary>Registers a new account and signs it in as MainWindow does.</summary>
    public async Task<AuthenticationResponse> SignInNewAccountAsync(ApiClient api, bool remember = false)
    {
        string username = "player" + Interlocked.Increment(ref accounts);
        await api.RegisterAsync(username, username + "@example.org", "secret", CancellationToken.None);
        AuthenticationResponse response = await api.LoginAsync(
            username,
            "secret",
            remember,
            CancellationToken.None);
        api.AccessToken = response.AccessToken;
        return response;
    }
}

[CollectionDefinition(Name)]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>
{
    /// <summary>One collection, since the tests share the process's environment variables.</summary>
    public const string Name = "Voxel service";
}
