/*
 * Exercises ApiClient end to end against the service at LauncherConfiguration.ApiBaseUri, one
 * scenario per test: registration and sign-in, refresh-token rotation through CredentialStore,
 * sign-out, the refused game key and ticket, the skin round trip, the username wait and a service
 * that cannot be reached. The tests share one ServiceFixture through the collection, and most of
 * them begin with its SignInNewAccountAsync.
 */
using System.Net;
using System.Net.Sockets;
using VoxelLauncher.Models;
using VoxelLauncher.Services;

namespace VoxelLauncher.Tests;

[Collection(ServiceCollection.Name)]
public sealed class ApiClientTests(ServiceFixture service) : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so each test gets its
    /// own client.
    /// </summary>
    private readonly ApiClient api = new(LauncherConfiguration.ApiBaseUri);

    public void Dispose()
    {
        api.Dispose();
    }

    [Fact]
    public async Task RegisterThenSignInByEmailInOtherCase()
    {
        MessageResponse registered = await api.RegisterAsync(
            "Alice",
            "Alice@Example.org",
            "secret",
            CancellationToken.None);
        // The email is given in a different case from the one registered, yet it signs in, and the
        // account keeps the case it was registered with.
        AuthenticationResponse response = await api.LoginAsync(
            "alice@example.ORG",
            "secret",
            false,
            CancellationToken.None);

        Assert.NotEmpty(registered.Message);
        Assert.Equal("Alice", response.Account.Username);
        Assert.Equal("Alice@Example.org", response.Account.Email);
        Assert.False(response.Account.HasGameKey);
        Assert.Null(response.RefreshToken);
        // "ALICE" clashes with "Alice", so usernames are unique regardless of case. The service's
        // message arrives unchanged as ApiException.Message.
        ApiException taken = await Assert.ThrowsAsync<ApiException>(() => api.RegisterAsync(
            "ALICE",
            "other@example.org",
            "secret",
            CancellationToken.None));
        Assert.Equal("That username is already taken.", taken.Message);
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        AuthenticationResponse response = await service.SignInNewAccountAsync(api);

        await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(
            response.Account.Username,
            "wrong",
            false,
            CancellationToken.None));
    }

    [Fact]
    public async Task RememberedSessionIsRestoredAndItsTokenRotated()
    {
        AuthenticationResponse response = await service.SignInNewAccountAsync(api, remember: true);
        // This writes the real per-user token file, which the test deletes again at the end.
        new CredentialStore().SaveRefreshToken(response.RefreshToken!);

        string remembered = new CredentialStore().ReadRefreshToken()!;
        AuthenticationResponse restored = await api.RefreshAsync(remembered, CancellationToken.None);

        Assert.Equal(response.RefreshToken, remembered);
        Assert.Equal(response.Account.Username, restored.Account.Username);
        Assert.False(string.IsNullOrEmpty(restored.RefreshToken));
        // The restored session gets a different refresh token and the old one is refused
        // afterwards, so each refresh token works once.
        Assert.NotEqual(remembered, restored.RefreshToken);
        await Assert.ThrowsAsync<ApiException>(
            () => api.RefreshAsync(remembered, CancellationToken.None));
        new CredentialStore().DeleteRefreshToken();
        Assert.Null(new CredentialStore().ReadRefreshToken());
    }

    [Fact]
    public async Task SignOutEndsBothTokens()
    {
        AuthenticationResponse response = await service.SignInNewAccountAsync(api, remember: true);

        await api.LogoutAsync(response.RefreshToken, CancellationToken.None);

        // After sign-out, both the manifest call, which needs a valid access token, and a refresh
        // with the old token fail.
        await Assert.ThrowsAsync<ApiException>(() => api.GetManifestAsync(CancellationToken.None));
        await Assert.ThrowsAsync<ApiException>(
            () => api.RefreshAsync(response.RefreshToken!, CancellationToken.None));
    }

    [Fact]
    public async Task GameKeyAndGameTicketAreRefused()
    {
        await service.SignInNewAccountAsync(api);

        ApiException key = await Assert.ThrowsAsync<ApiException>(
            () => api.ActivateKeyAsync("AAAA-BBBB-CCCC-DDDD", CancellationToken.None));
        await Assert.ThrowsAsync<ApiException>(() => api.CreateGameTicketAsync(CancellationToken.None));
        Assert.NotEmpty(key.Message);
    }

    [Fact]
    public async Task SkinIsUploadedServedAndRemoved()
    {
        await service.SignInNewAccountAsync(api);
        // XDG_DATA_HOME must be set for the run, or Path.Combine receives null and throws.
        string path = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "skin.png");
        // These bytes are not a decodable image. They come back byte for byte, which shows the
        // round trip does not inspect them.
        byte[] skin = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
        await File.WriteAllBytesAsync(path, skin);

        AccountResponse uploaded = await api.UploadSkinAsync(path, CancellationToken.None);
        byte[] served = await api.DownloadBytesAsync(
            new Uri(uploaded.Account.SkinUrl!),
            CancellationToken.None);
        AccountResponse removed = await api.RemoveSkinAsync(CancellationToken.None);

        Assert.Equal(skin, served);
        Assert.Null(removed.Account.SkinUrl);
    }

    [Fact]
    public async Task UsernameChangeStartsTheWait()
    {
        AuthenticationResponse response = await service.SignInNewAccountAsync(api);
        string renamed = response.Account.Username + "x";

        AccountResponse changed = await api.ChangeUsernameAsync(renamed, CancellationToken.None);

        Assert.Equal(renamed, changed.Account.Username);
        Assert.False(changed.Account.CanChangeUsername);
        // The next change falls 14 days after the service's current time. The lower bound of 13.9
        // days leaves 0.1 day, or 2.4 hours, of slack.
        Assert.InRange(
            changed.Account.NextUsernameChangeAt!.Value,
            DateTimeOffset.UtcNow.AddDays(13.9),
            DateTimeOffset.UtcNow.AddDays(14));
        await Assert.ThrowsAsync<ApiException>(
            () => api.ChangeUsernameAsync(renamed + "y", CancellationToken.None));
        // The new name signs in with the unchanged password.
        AuthenticationResponse again = await api.LoginAsync(renamed, "secret", false, CancellationToken.None);
        Assert.Equal(renamed, again.Account.Username);
    }

    [Fact]
    public async Task ServiceThatCannotBeReachedIsAnApiException()
    {
        // Port 0 lets the system pick a free port, and stopping the listener closes it again.
        // Connecting is then refused, and the resulting HttpRequestException becomes an
        // ApiException.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var unreachable = new ApiClient(new Uri($"http://127.0.0.1:{closedPort}/api/v1/"));

        await Assert.ThrowsAsync<ApiException>(
            () => unreachable.LoginAsync("player", "secret", false, CancellationToken.None));
    }
}
