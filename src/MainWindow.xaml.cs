/*
 * Drives the main window through two views: sign-in or registration, and an account dashboard.
 * Every server call or install step goes through ExecuteAsync, which uses the shared busy flag to
 * drop a second operation while one runs. It toggles buttons through SetBusy and shows the listed
 * exception types on the status line of the visible view. A sign-in, whether typed or restored on
 * load from a saved refresh token, ends in CompleteAuthenticationAsync, which stores tokens and
 * account, switches views and rebuilds the dashboard. Actions that change the account replace the
 * cached account from the response and redraw.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using VoxelLauncher.Models;
using VoxelLauncher.Services;

namespace VoxelLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// The client is shared by all calls; its AccessToken is set after sign-in, cleared on sign-out
    /// and the client is disposed when the window closes.
    /// </summary>
    private readonly ApiClient api = new(LauncherConfiguration.ApiBaseUri);
    private readonly CredentialStore credentialStore = new();
    private readonly GameInstaller installer = new();
    /// <summary>
    /// Every call passes this token; it is cancelled and disposed in Window_Closed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Session state: account and manifest are the latest server responses and refreshToken is sent
    /// on logout; all three are reset to null on sign-out.
    /// </summary>
    private AccountInfo? account;
    private LauncherManifest? manifest;
    private string? refreshToken;
    /// <summary>
    /// Path of a locally chosen skin not yet uploaded; LoadAccountSkinAsync clears it, which also
    /// keeps upload disabled.
    /// </summary>
    private string? selectedSkinPath;
    /// <summary>
    /// Cached result of the install check, so Play knows whether to install before launching.
    /// </summary>
    private bool gameInstalled;
    /// <summary>
    /// Written only by SetBusy; while it is true, ExecuteAsync returns at once, so overlapping
    /// clicks are dropped rather than queued.
    /// </summary>
    private bool busy;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the default skin preview, then signs in with a saved refresh token if there is one.
    /// Because authenticationView is true, a failed restore deletes the saved token and shows the
    /// error on the sign-in view.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            SkinPreviewImage.Source = SkinPreviewBuilder.BuildPlayerPreview(
                SkinPreviewBuilder.LoadDefaultSkin());
        }
        catch
        {
            // A failure here changes only the skin caption; loading still goes on to the token
            // restore.
            SkinFileText.Text = "Default skin preview is unavailable.";
        }

        string? remembered = credentialStore.ReadRefreshToken();
        if (string.IsNullOrWhiteSpace(remembered))
        {
            return;
        }

        AuthStatusText.Foreground = new SolidColorBrush(Color.FromRgb(174, 203, 216));
        AuthStatusText.Text = "Restoring your Voxel account...";
        await ExecuteAsync(async () =>
        {
            AuthenticationResponse response = await api.RefreshAsync(remembered, lifetime.Token);
            // Passing true saves the refresh token from this response in place of the old one, or
            // deletes it if the server returned none.
            await CompleteAuthenticationAsync(response, rememberRefreshToken: true);
        }, authenticationView: true);
    }

    /// <summary>
    /// Cancels before disposing, so awaited calls stop first; ExecuteAsync ignores the resulting
    /// cancellation because lifetime is cancelled.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        lifetime.Cancel();
        lifetime.Dispose();
        api.Dispose();
        installer.Dispose();
    }

    /// <summary>
    /// Shows the login panel and gives this tab the default button style; registration also calls
    /// it to switch back.
    /// </summary>
    private void LoginTabButton_Click(object sender, RoutedEventArgs e)
    {
        LoginPanel.Visibility = Visibility.Visible;
        RegisterPanel.Visibility = Visibility.Collapsed;
        LoginTabButton.Style = FindResource(typeof(Button)) as Style;
        RegisterTabButton.Style = FindResource("SecondaryButton") as Style;
        AuthStatusText.Text = "";
    }

    private void RegisterTabButton_Click(object sender, RoutedEventArgs e)
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Visible;
        LoginTabButton.Style = FindResource("SecondaryButton") as Style;
        RegisterTabButton.Style = FindResource(typeof(Button)) as Style;
        AuthStatusText.Text = "";
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        string identifier = LoginIdentifier.Text.Trim();
        string password = LoginPassword.Password;
        // Empty fields are rejected here, so such a form never reaches the server.
        if (identifier.Length == 0 || password.Length == 0)
        {
            ShowAuthError("Enter your username or email and password.");
            return;
        }

        await ExecuteAsync(async () =>
        {
            AuthStatusText.Text = "Signing in...";
            // The checkbox controls both the value sent with the login and whether the refresh
            // token is saved locally.
            bool remember = RememberCheck.IsChecked == true;
            AuthenticationResponse response = await api.LoginAsync(
                identifier,
                password,
                remember,
                lifetime.Token);
            // The password box is cleared only after a successful login; on failure the typed
            // password stays.
            LoginPassword.Clear();
            await CompleteAuthenticationAsync(response, remember);
        }, authenticationView: true);
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        string username = RegisterUsername.Text.Trim();
        string email = RegisterEmail.Text.Trim();
        string password = RegisterPassword.Password;
        // Only the password match is checked locally; blank username, email or password go to the
        // server, and its error message is shown.
        if (password != RegisterConfirmPassword.Password)
        {
            ShowAuthError("The passwords do not match.");
            return;
        }

        await ExecuteAsync(async () =>
        {
            AuthStatusText.Text = "Creating your account...";
            MessageResponse response = await api.RegisterAsync(
                username,
                email,
                password,
                lifetime.Token);
            RegisterPassword.Clear();
            RegisterConfirmPassword.Clear();
            // Registration does not sign in: the login tab is shown with the username filled in
            // and the server's message as status.
            LoginIdentifier.Text = username;
            LoginTabButton_Click(LoginTabButton, new RoutedEventArgs());
            AuthStatusText.Foreground = new SolidColorBrush(Color.FromRgb(112, 226, 157));
            AuthStatusText.Text = response.Message;
        }, authenticationView: true);
    }

    /// <summary>
    /// Stores the access token on the client, then saves the refresh token only when remembering
    /// was asked and the server returned a non-blank one; otherwise any earlier saved token is
    /// deleted. The dashboard becomes visible before it is filled, so a failure while filling it is
    /// shown on the dashboard and the saved token is kept.
    /// </summary>
    private async Task CompleteAuthenticationAsync(
        AuthenticationResponse authentication,
        bool rememberRefreshToken)
    {
        api.AccessToken = authentication.AccessToken;
        refreshToken = authentication.RefreshToken;
        account = authentication.Account;

        if (rememberRefreshToken && !string.IsNullOrWhiteSpace(refreshToken))
        {
            credentialStore.SaveRefreshToken(refreshToken);
        }
        else
        {
            credentialStore.DeleteRefreshToken();
        }

        AuthView.Visibility = Visibility.Collapsed;
        DashboardView.Visibility = Visibility.Visible;
        await RefreshDashboardAsync();
    }

    /// <summary>
    /// Fills the account fields, then loads the skin, fetches the manifest and recomputes install
    /// state in that order, because RefreshInstallStateAsync reads the fetched manifest. Does
    /// nothing when no one is signed in.
    /// </summary>
    private async Task RefreshDashboardAsync()
    {
        if (account is null)
        {
            return;
        }

        WelcomeText.Text = "Welcome, " + account.Username;
        EmailText.Text = account.Email;
        NewUsernameText.Text = account.Username;
        LicenseBadgeText.Text = account.HasGameKey ? "GAME OWNED" : "NO GAME KEY";
        LicenseBadge.Background = new SolidColorBrush(account.HasGameKey
            ? Color.FromRgb(29, 91, 59)
            : Color.FromRgb(68, 54, 57));
        ActivationCard.Visibility = account.HasGameKey
            ? Visibility.Collapsed
            : Visibility.Visible;
        ChangeUsernameButton.IsEnabled = account.CanChangeUsername;
        // When a change is not allowed, the next allowed date is shown in local time; a null date
        // formats as an empty string.
        UsernameCooldownText.Text = account.CanChangeUsername
            ? "You can change your username now. After changing it, another change is available in 14 days."
            : $"Next username change: {account.NextUsernameChangeAt?.ToLocalTime():MMMM d, yyyy}";

        await LoadAccountSkinAsync();
        DashboardStatusText.Text = "Checking the latest Voxel 2 release...";
        manifest = await api.GetManifestAsync(lifetime.Token);
        await RefreshInstallStateAsync();
    }

    /// <summary>
    /// Drops any pending local skin choice, then previews the account's skin when SkinUrl is a
    /// valid absolute URI, otherwise the default skin. A failure of the listed types changes only
    /// the caption and leaves the previous preview in place.
    /// </summary>
    private async Task LoadAccountSkinAsync()
    {
        selectedSkinPath = null;
        UploadSkinButton.IsEnabled = false;

        try
        {
            if (!string.IsNullOrWhiteSpace(account?.SkinUrl) &&
                Uri.TryCreate(account.SkinUrl, UriKind.Absolute, out Uri? skinUri))
            {
                byte[] skinBytes = await api.DownloadBytesAsync(skinUri, lifetime.Token);
                SkinPreviewImage.Source = SkinPreviewBuilder.BuildPlayerPreview(
                    SkinPreviewBuilder.LoadSkin(skinBytes));
                SkinFileText.Text = "Using your uploaded Voxel skin";
            }
            else
            {
                SkinPreviewImage.Source = SkinPreviewBuilder.BuildPlayerPreview(
                    SkinPreviewBuilder.LoadDefaultSkin());
                SkinFileText.Text = "Using default Voxel skin";
            }
        }
        catch (Exception ex) when (
            ex is ApiException or InvalidDataException or IndexOutOfRangeException or IOException)
        {
            SkinFileText.Text = "Your skin preview could not be loaded.";
        }
    }

    /// <summary>
    /// Picks one of three states in order: no game key, no published release, or a release checked
    /// on disk. Only the last can enable Play, and only when no operation is running.
    /// </summary>
    private async Task RefreshInstallStateAsync()
    {
        if (account is null)
        {
            return;
        }

        if (!account.HasGameKey)
        {
            gameInstalled = false;
            InstallStateText.Text = "Activate a valid Voxel 2 game key to unlock installation.";
            GameVersionText.Text = "";
            PlayButton.Content = "Game Key Required";
            PlayButton.IsEnabled = false;
            DashboardStatusText.Text = "Signed in. A game key is required to play.";
            return;
        }

        if (manifest?.Release is null)
        {
            gameInstalled = false;
            InstallStateText.Text = "No public Voxel 2 release has been published yet.";
            GameVersionText.Text = "";
            PlayButton.Content = "Release Not Available";
            PlayButton.IsEnabled = false;
            DashboardStatusText.Text = "Your game license is active.";
            return;
        }

        // Recomputed on each refresh, so Play skips installation only after a successful check or
        // install.
        gameInstalled = await installer.IsReleaseInstalledAsync(
            manifest.Release,
            lifetime.Token);
        InstallStateText.Text = gameInstalled
            ? "Voxel 2 is installed and ready to play."
            : "The latest Voxel 2 release is ready to download.";
        GameVersionText.Text = "Latest version: " + manifest.Release.Version;
        PlayButton.Content = gameInstalled ? "Play Voxel 2" : "Install & Play";
        PlayButton.IsEnabled = !busy;
        DashboardStatusText.Text = gameInstalled
            ? "Ready to play."
            : "Ready to install.";
    }

    /// <summary>
    /// Requires a non-empty key, then replaces the cached account with the activated one and
    /// redraws the dashboard, which hides the activation card and checks the install state.
    /// </summary>
    private async void ActivateKeyButton_Click(object sender, RoutedEventArgs e)
    {
        string gameKey = GameKeyText.Text.Trim();
        if (gameKey.Length == 0)
        {
            ShowDashboardError("Enter your Voxel 2 game key.");
            return;
        }

        await ExecuteAsync(async () =>
        {
            DashboardStatusText.Text = "Activating game key...";
            AccountResponse response = await api.ActivateKeyAsync(gameKey, lifetime.Token);
            account = response.Account;
            GameKeyText.Clear();
            DashboardStatusText.Text = (response.Product ?? "Voxel 2") + " activated successfully.";
            await RefreshDashboardAsync();
        }, authenticationView: false);
    }

    /// <summary>
    /// Installs the release if the last check found it missing, ensures the Java runtime from the
    /// manifest, requests a launch ticket and starts the game with it and the API base.
    /// gameInstalled is set as soon as installation succeeds, so if a later step fails, the next
    /// click goes straight to the Java step.
    /// </summary>
    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (account?.HasGameKey != true || manifest?.Release is null)
        {
            return;
        }

        await ExecuteAsync(async () =>
        {
            // Progress created on the UI thread posts each report back to it, so UpdateProgress
            // can change controls.
            var progress = new Progress<LauncherProgress>(UpdateProgress);
            LauncherProgressBar.Visibility = Visibility.Visible;
            if (!gameInstalled)
            {
                await installer.InstallGameAsync(manifest.Release, progress, lifetime.Token);
                gameInstalled = true;
            }

            string java = await installer.EnsureJavaAsync(
                manifest.Runtime,
                progress,
                lifetime.Token);
            DashboardStatusText.Text = "Authenticating this game launch...";
            TicketResponse ticket = await api.CreateGameTicketAsync(lifetime.Token);
            // A new ticket is requested for every launch, after the runtime is ready.
            installer.LaunchGame(java, ticket.Ticket, LauncherConfiguration.ApiBaseUri);
            DashboardStatusText.Text = "Voxel 2 " + manifest.Release.Version + " is running.";
            LauncherProgressBar.Visibility = Visibility.Collapsed;
            PlayButton.Content = "Play Voxel 2";
        }, authenticationView: false);
    }

    /// <summary>
    /// Decodes the chosen PNG to check and preview it, and only then records the path and enables
    /// upload; a file that fails to load leaves the earlier choice untouched.
    /// </summary>
    private void ChooseSkinButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a 64×64 slim Voxel skin",
            Filter = "PNG skin (*.png)|*.png",
            CheckFileExists = true,
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            BitmapSource skin = SkinPreviewBuilder.LoadSkin(dialog.FileName);
            SkinPreviewImage.Source = SkinPreviewBuilder.BuildPlayerPreview(skin);
            selectedSkinPath = dialog.FileName;
            SkinFileText.Text = Path.GetFileName(dialog.FileName);
            UploadSkinButton.IsEnabled = true;
            DashboardStatusText.Text = "Skin selected. Upload it to use it in Voxel 2.";
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException)
        {
            ShowDashboardError(ex.Message);
        }
    }

    /// <summary>
    /// Does nothing without a chosen file. After upload, LoadAccountSkinAsync shows the server copy
    /// and clears the chosen path, then the server's message is shown.
    /// </summary>
    private async void UploadSkinButton_Click(object sender, RoutedEventArgs e)
    {
        if (selectedSkinPath is null)
        {
            return;
        }

        await ExecuteAsync(async () =>
        {
            DashboardStatusText.Text = "Uploading your Voxel skin...";
            AccountResponse response = await api.UploadSkinAsync(selectedSkinPath, lifetime.Token);
            account = response.Account;
            await LoadAccountSkinAsync();
            DashboardStatusText.Text = response.Message;
        }, authenticationView: false);
    }

    /// <summary>
    /// Same flow as upload: the returned account no longer points at a custom skin, so the reload
    /// shows the default preview.
    /// </summary>
    private async void RemoveSkinButton_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteAsync(async () =>
        {
            DashboardStatusText.Text = "Restoring the default Voxel skin...";
            AccountResponse response = await api.RemoveSkinAsync(lifetime.Token);
            account = response.Account;
            await LoadAccountSkinAsync();
            DashboardStatusText.Text = response.Message;
        }, authenticationView: false);
    }

    /// <summary>
    /// Sends the trimmed name without local checks and leaves validation to the server. The redraw
    /// then updates the cooldown text and button from the returned account.
    /// </summary>
    private async void ChangeUsernameButton_Click(object sender, RoutedEventArgs e)
    {
        string username = NewUsernameText.Text.Trim();
        await ExecuteAsync(async () =>
        {
            DashboardStatusText.Text = "Checking username availability...";
            AccountResponse response = await api.ChangeUsernameAsync(username, lifetime.Token);
            account = response.Account;
            DashboardStatusText.Text = response.Message;
            await RefreshDashboardAsync();
        }, authenticationView: false);
    }

    /// <summary>
    /// The finally block clears the saved token and session state and returns to the sign-in view
    /// even when the server logout call throws.
    /// </summary>
    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteAsync(async () =>
        {
            try
            {
                await api.LogoutAsync(refreshToken, lifetime.Token);
            }
            finally
            {
                credentialStore.DeleteRefreshToken();
                api.AccessToken = null;
                refreshToken = null;
                account = null;
                manifest = null;
                DashboardView.Visibility = Visibility.Collapsed;
                AuthView.Visibility = Visibility.Visible;
                LoginPassword.Clear();
                AuthStatusText.Text = "Signed out.";
                AuthStatusText.Foreground = new SolidColorBrush(Color.FromRgb(112, 226, 157));
            }
        }, authenticationView: false);
    }

    /// <summary>
    /// Shows each report's message and the bar; Percent is applied only to determinate reports, so
    /// an indeterminate one keeps the previous value.
    /// </summary>
    private void UpdateProgress(LauncherProgress progress)
    {
        DashboardStatusText.Text = progress.Message;
        LauncherProgressBar.Visibility = Visibility.Visible;
        LauncherProgressBar.IsIndeterminate = progress.IsIndeterminate;
        if (!progress.IsIndeterminate)
        {
            LauncherProgressBar.Value = progress.Percent;
        }
    }

    /// <summary>
    /// Runs one operation at a time: it returns if another is running, wraps the call in SetBusy,
    /// ignores cancellation caused by closing the window and shows the listed exception types as
    /// status text. Other exceptions propagate to the calling async void handler.
    /// </summary>
    private async Task ExecuteAsync(Func<Task> operation, bool authenticationView = false)
    {
        if (busy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            await operation();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (
            ex is ApiException or InvalidDataException or InvalidOperationException or
            IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // After sign-in shows the dashboard, a failure is shown there and the token is kept.
            if (authenticationView && AuthView.Visibility == Visibility.Visible)
            {
                // Deleting the token after a failed sign-in or restore stops a rejected token from
                // being tried again at the next start.
                credentialStore.DeleteRefreshToken();
                ShowAuthError(ex.Message);
            }
            else
            {
                ShowDashboardError(ex.Message);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Login and register buttons follow busy alone. Dashboard buttons are recomputed only while
    /// the dashboard is visible, and each has its own condition, so leaving busy never enables Play
    /// without a key and a release, upload without a chosen file, or rename during the cooldown.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        LoginButton.IsEnabled = !value;
        RegisterButton.IsEnabled = !value;
        if (DashboardView.Visibility == Visibility.Visible)
        {
            PlayButton.IsEnabled = !value && account?.HasGameKey == true && manifest?.Release is not null;
            UploadSkinButton.IsEnabled = !value && selectedSkinPath is not null;
            ChangeUsernameButton.IsEnabled = !value && account?.CanChangeUsername == true;
        }
    }

    private void ShowAuthError(string message)
    {
        AuthStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 166, 157));
        AuthStatusText.Text = message;
    }

    /// <summary>
    /// Also hides the progress bar, so a failed install or launch does not leave it showing.
    /// </summary>
    private void ShowDashboardError(string message)
    {
        DashboardStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 166, 157));
        DashboardStatusText.Text = message;
        LauncherProgressBar.Visibility = Visibility.Collapsed;
    }
}
