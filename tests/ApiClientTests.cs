using System.Net;
using System.Net.Sockets;
using VoxelLauncher.Services;

namespace VoxelLauncher.Tests;

public sealed class ApiClientTests
{
    [Fact]
    public async Task ServiceThatCannotBeReachedIsAnApiException()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var api = new ApiClient(new Uri($"http://127.0.0.1:{closedPort}/api/v1/"));

        await Assert.ThrowsAsync<ApiException>(
            () => api.LoginAsync("player", "secret", false, CancellationToken.None));
    }
}
