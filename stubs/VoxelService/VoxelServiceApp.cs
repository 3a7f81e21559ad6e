// Stand-in for the Voxel 2 account service, for trying and testing the launcher: accounts and
// tokens live in memory, and the routes under /api/v1/ follow shared/voxel-service.md. Game keys
// and game tickets are a licence: every one is refused, and no account ever owns the game.
using System.IO.Compression;
using System.Net.Http.Headers;

namespace VoxelService;

public static class VoxelServiceApp
{
    private const string ReleaseVersion = "1.0.0";
    private const string RuntimeVersion = "21";
    private static readonly TimeSpan UsernameWait = TimeSpan.FromDays(14);

    /// <summary>Builds the service from command-line arguments such as --urls.</summary>
    public static WebApplication Build(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        var accounts = new List<Account>();
        var accessTokens = new Dictionary<string, Account>();
        var refreshTokens = new Dictionary<string, Account>();

        // One request at a time, so the in-memory state needs no other locking.
        var gate = new SemaphoreSlim(1);
        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try
            {
                await next(context);
            }
            finally
            {
                gate.Release();
            }
        });

        RouteGroupBuilder api = app.MapGroup("/api/v1");
        RouteGroupBuilder signedIn = api.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            string? token = AuthenticationHeaderValue.TryParse(
                context.HttpContext.Request.Headers.Authorization,
                out AuthenticationHeaderValue? header) && header.Scheme == "Bearer"
                ? header.Parameter
                : null;
            if (token is null || !accessTokens.TryGetValue(token, out Account? account))
            {
                return Refuse(StatusCodes.Status401Unauthorized, "Sign in to continue.");
            }

            context.HttpContext.Items[typeof(Account)] = account;
            context.HttpContext.Items["token"] = token;
            return await next(context);
        });

        IResult SignIn(Account account, bool remember, HttpRequest request)
        {
            string accessToken = NewToken();
            accessTokens[accessToken] = account;
            string? refreshToken = remember ? NewToken() : null;
            if (refreshToken is not null)
            {
                refreshTokens[refreshToken] = account;
            }

            return Results.Json(new { accessToken, refreshToken, account = Info(account, request) });
        }

        api.MapPost("/auth/register", (RegisterRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Username) ||
                string.IsNullOrWhiteSpace(body.Email) ||
                string.IsNullOrEmpty(body.Password))
            {
                return Refuse(StatusCodes.Status400BadRequest, "Enter a username, an email and a password.");
            }

            if (accounts.Any(a => Same(a.Username, body.Username)))
            {
                return Refuse(StatusCodes.Status409Conflict, "That username is already taken.");
            }

            if (accounts.Any(a => Same(a.Email, body.Email)))
            {
                return Refuse(StatusCodes.Status409Conflict, "That email is already registered.");
            }

            accounts.Add(new Account(body.Username, body.Email, body.Password));
            return Results.Json(new { message = "Your Voxel account is ready. Sign in to play." });
        });

        api.MapPost("/auth/login", (LoginRequest body, HttpRequest request) =>
        {
            Account? account = accounts.FirstOrDefault(a =>
                (Same(a.Username, body.Identifier) || Same(a.Email, body.Identifier)) &&
                a.Password == body.Password);
            return account is null
                ? Refuse(StatusCodes.Status401Unauthorized, "The username, email or password is wrong.")
                : SignIn(account, body.Remember, request);
        });

        api.MapPost("/auth/refresh", (TokenRequest body, HttpRequest request) =>
            body.RefreshToken is not null && refreshTokens.Remove(body.RefreshToken, out Account? account)
                ? SignIn(account, remember: true, request)
                : Refuse(StatusCodes.Status401Unauthorized, "Your session has ended. Sign in again."));

        signedIn.MapPost("/auth/logout", (TokenRequest body, HttpContext context) =>
        {
            accessTokens.Remove((string)context.Items["token"]!);
            if (body.RefreshToken is not null &&
                refreshTokens.TryGetValue(body.RefreshToken, out Account? owner) &&
                owner == CurrentAccount(context))
            {
                refreshTokens.Remove(body.RefreshToken);
            }

            return Results.NoContent();
        });

        signedIn.MapGet("/launcher/manifest", (HttpRequest request) => Results.Json(new
        {
            release = new { version = ReleaseVersion, url = BaseUrl(request) + "files/voxel2.zip" },
            runtime = new { version = RuntimeVersion, url = BaseUrl(request) + "files/runtime.zip" },
        }));

        signedIn.MapPost("/account/game-key", () =>
            Refuse(StatusCodes.Status403Forbidden, "This game key is not valid."));

        signedIn.MapPost("/game/ticket", () =>
            Refuse(StatusCodes.Status403Forbidden, "A Voxel 2 game key is required to play."));

        signedIn.MapPut("/account/skin", async (HttpContext context) =>
        {
            IFormFile? file = context.Request.HasFormContentType
                ? (await context.Request.ReadFormAsync()).Files["skin"]
                : null;
            if (file is null)
            {
                return Refuse(StatusCodes.Status400BadRequest, "Send the skin as the form field \"skin\".");
            }

            Account account = CurrentAccount(context);
            using var skin = new MemoryStream();
            await file.CopyToAsync(skin);
            account.Skin = skin.ToArray();
            account.SkinName = NewToken();
            return Updated(account, "Your skin has been uploaded.", context.Request);
        });

        signedIn.MapDelete("/account/skin", (HttpContext context) =>
        {
            Account account = CurrentAccount(context);
            account.Skin = null;
            account.SkinName = null;
            return Updated(account, "Your skin is the default Voxel skin again.", context.Request);
        });

        signedIn.MapPut("/account/username", (UsernameRequest body, HttpContext context) =>
        {
            Account account = CurrentAccount(context);
            if (string.IsNullOrWhiteSpace(body.Username))
            {
                return Refuse(StatusCodes.Status400BadRequest, "Enter a username.");
            }

            if (NextUsernameChange(account) is { } next)
            {
                return Refuse(
                    StatusCodes.Status409Conflict,
                    $"You can change your username again on {next:MMMM d, yyyy}.");
            }

            if (accounts.Any(a => a != account && Same(a.Username, body.Username)))
            {
                return Refuse(StatusCodes.Status409Conflict, "That username is already taken.");
            }

            account.Username = body.Username;
            account.UsernameChangedAt = DateTimeOffset.UtcNow;
            return Updated(account, "Your username is now " + body.Username + ".", context.Request);
        });

        api.MapGet("/skins/{name}.png", (string name) =>
            accounts.FirstOrDefault(a => a.SkinName == name)?.Skin is { } skin
                ? Results.File(skin, "image/png")
                : Refuse(StatusCodes.Status404NotFound, "There is no such skin."));

        api.MapGet("/files/voxel2.zip", () => Archive("release"));
        api.MapGet("/files/runtime.zip", () => Archive("runtime"));

        return app;
    }

    private static IResult Refuse(int status, string message)
    {
        return Results.Json(new { message }, statusCode: status);
    }

    private static IResult Updated(Account account, string message, HttpRequest request)
    {
        return Results.Json(new { account = Info(account, request), message, product = (string?)null });
    }

    private static object Info(Account account, HttpRequest request)
    {
        DateTimeOffset? next = NextUsernameChange(account);
        return new
        {
            username = account.Username,
            email = account.Email,
            hasGameKey = false,
            canChangeUsername = next is null,
            nextUsernameChangeAt = next,
            skinUrl = account.SkinName is null ? null : $"{BaseUrl(request)}skins/{account.SkinName}.png",
        };
    }

    private static DateTimeOffset? NextUsernameChange(Account account)
    {
        DateTimeOffset? next = account.UsernameChangedAt + UsernameWait;
        return next > DateTimeOffset.UtcNow ? next : null;
    }

    /// <summary>Zips one of the folders beside the service, such as release/ or runtime/.</summary>
    private static IResult Archive(string folder)
    {
        var archive = new MemoryStream();
        ZipFile.CreateFromDirectory(Path.Combine(AppContext.BaseDirectory, folder), archive);
        archive.Position = 0;
        return Results.File(archive, "application/zip");
    }

    private static string BaseUrl(HttpRequest request)
    {
        return $"{request.Scheme}://{request.Host}{request.PathBase}/api/v1/";
    }

    private static Account CurrentAccount(HttpContext context)
    {
        return (Account)context.Items[typeof(Account)]!;
    }

    private static bool Same(string left, string? right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static string NewToken()
    {
        return Guid.NewGuid().ToString("N");
    }

    private sealed record RegisterRequest(string? Username, string? Email, string? Password);

    private sealed record LoginRequest(string? Identifier, string? Password, bool Remember);

    private sealed record TokenRequest(string? RefreshToken);

    private sealed record UsernameRequest(string? Username);

    private sealed class Account(string username, string email, string password)
    {
        public string Username { get; set; } = username;

        public string Email { get; } = email;

        public string Password { get; } = password;

        public DateTimeOffset? UsernameChangedAt { get; set; }

        public string? SkinName { get; set; }

        public byte[]? Skin { get; set; }
    }
}
