/*
 * Sends every call through one HttpClient. Each public method chooses the HTTP method, the path,
 * an optional JSON or form body and whether the call is signed in, then passes them on, directly
 * or through the typed SendAsync, to the untyped one. That method adds the bearer token for
 * signed-in calls and checks the status before the typed overload reads the body as JSON.
 * AccessToken must be set before any signed-in call, or the call goes out without an Authorization
 * header.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VoxelLauncher.Models;

namespace VoxelLauncher.Services;

/// <summary>
/// Talks to the Voxel 2 service. Every path is relative to the base address, which ends in "/".
/// Every failure, a refusal or a service that cannot be reached, becomes an ApiException.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient http;

    public ApiClient(Uri baseUri)
    {
        http = new HttpClient { BaseAddress = baseUri };
    }

    /// <summary>Sent as the bearer token on the calls that need a signed-in account.</summary>
    public string? AccessToken { get; set; }

    public Task<MessageResponse> RegisterAsync(
        string username,
        string email,
        string password,
        CancellationToken cancellationToken)
    {
        // The property names of the anonymous object become the JSON field names, so renaming a
        // parameter renames the field the service receives.
        return SendAsync<MessageResponse>(
            HttpMethod.Post,
            "auth/register",
            JsonContent.Create(new { username, email, password }),
            signedIn: false,
            cancellationToken);
    }

    public Task<AuthenticationResponse> LoginAsync(
        string identifier,
        string password,
        bool remember,
        CancellationToken cancellationToken)
    {
        return SendAsync<AuthenticationResponse>(
            HttpMethod.Post,
            "auth/login",
            JsonContent.Create(new { identifier, password, remember }),
            signedIn: false,
            cancellationToken);
    }

    public Task<AuthenticationResponse> RefreshAsync(
        string refreshToken,
        CancellationToken cancellationToken)
    {
        // Sent unsigned with the old token in the body. The answer carries new tokens, and
        // AccessToken is not updated here.
        return SendAsync<AuthenticationResponse>(
            HttpMethod.Post,
            "auth/refresh",
            JsonContent.Create(new { refreshToken }),
            signedIn: false,
            cancellationToken);
    }

    /// <summary>
    /// The response is disposed unread, so the caller only sees a failure, thrown as ApiException.
    /// A null refreshToken is sent as JSON null.
    /// </summary>
    public async Task LogoutAsync(string? refreshToken, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Post,
            "auth/logout",
            JsonContent.Create(new { refreshToken }),
            signedIn: true,
            cancellationToken);
    }

    public Task<LauncherManifest> GetManifestAsync(CancellationToken cancellationToken)
    {
        return SendAsync<LauncherManifest>(
            HttpMethod.Get,
            "launcher/manifest",
            null,
            signedIn: true,
            cancellationToken);
    }

    public Task<AccountResponse> ActivateKeyAsync(string key, CancellationToken cancellationToken)
    {
        return SendAsync<AccountResponse>(
            HttpMethod.Post,
            "account/game-key",
            JsonContent.Create(new { key }),
            signedIn: true,
            cancellationToken);
    }

    public async Task<AccountResponse> UploadSkinAsync(
        string skinPath,
        CancellationToken cancellationToken)
    {
        // The whole file is read into memory first, so a missing or unreadable file throws its IO
        // exception here rather than an ApiException.
        var skin = new ByteArrayContent(await File.ReadAllBytesAsync(skinPath, cancellationToken));
        skin.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        var form = new MultipartFormDataContent { { skin, "skin", Path.GetFileName(skinPath) } };
        return await SendAsync<AccountResponse>(
            HttpMethod.Put,
            "account/skin",
            form,
            signedIn: true,
            cancellationToken);
    }

    public Task<AccountResponse> RemoveSkinAsync(CancellationToken cancellationToken)
    {
        return SendAsync<AccountResponse>(
            HttpMethod.Delete,
            "account/skin",
            null,
            signedIn: true,
            cancellationToken);
    }

    public Task<AccountResponse> ChangeUsernameAsync(
        string username,
        CancellationToken cancellationToken)
    {
        return SendAsync<AccountResponse>(
            HttpMethod.Put,
            "account/username",
            JsonContent.Create(new { username }),
            signedIn: true,
            cancellationToken);
    }

    public Task<TicketResponse> CreateGameTicketAsync(CancellationToken cancellationToken)
    {
        return SendAsync<TicketResponse>(
            HttpMethod.Post,
            "game/ticket",
            null,
            signedIn: true,
            cancellationToken);
    }

    /// <summary>Fetches an absolute URL, such as an account's skin, without the access token.</summary>
    public async Task<byte[]> DownloadBytesAsync(Uri uri, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Get,
            uri.AbsoluteUri,
            null,
            signedIn: false,
            cancellationToken);
        // The path is absolute, so BaseAddress plays no part. The whole body is read into memory
        // before the using above disposes the response.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public void Dispose()
    {
        http.Dispose();
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        HttpContent? content,
        bool signedIn,
        CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendAsync(
            method,
            path,
            content,
            signedIn,
            cancellationToken);
        // Only a successful response reaches this read. A body that is literally null deserializes
        // to null and becomes the ApiException.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken) ??
            throw new ApiException("The Voxel 2 service sent an empty answer.");
    }

    /// <summary>Returns only a successful response; everything else becomes an ApiException.</summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        HttpContent? content,
        bool signedIn,
        CancellationToken cancellationToken)
    {
        // Disposing the request also disposes its content, so each HttpContent passed in is sent
        // once and cannot be reused.
        using var request = new HttpRequestMessage(method, path) { Content = content };
        // AccessToken is read on every request, so a change applies from the next call on. A null
        // token sends the call without a header and leaves the refusal to the service.
        if (signedIn && AccessToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        }

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (
            ex is HttpRequestException ||
            ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a TaskCanceledException, and the caller's
            // token tells that case apart from the caller cancelling. The caller's own
            // cancellation passes through unchanged.
            throw new ApiException("The Voxel 2 service could not be reached. " + ex.Message, ex);
        }

        if (response.IsSuccessStatusCode)
        {
            // Ownership of the response passes to the caller, who disposes it. The using block
            // below runs only for a refusal.
            return response;
        }

        using (response)
        {
            // An empty or non-JSON error body, such as an HTML page, is ignored and the status
            // line is used instead.
            string? message = null;
            try
            {
                message = (await response.Content.ReadFromJsonAsync<MessageResponse>(
                    cancellationToken))?.Message;
            }
            catch (JsonException)
            {
            }

            // A 403 whose body is {"message":"A Voxel 2 game key is required to play."} gives that
            // text. A 502 with an HTML body gives "...refused the request (502 Bad Gateway).".
            throw new ApiException(string.IsNullOrWhiteSpace(message)
                ? $"The Voxel 2 service refused the request ({(int)response.StatusCode} {response.ReasonPhrase})."
                : message);
        }
    }
}
