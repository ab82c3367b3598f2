/*
 * Installs a game client and its launcher into a user-chosen folder from a WPF window. On load,
 * and on request, it asks the suite API for the manifest URL, client version and launcher URL, and
 * stores them in fields that gate installation. Installing builds a plan that compares the folder
 * against the manifest and asks the user to confirm the download. It then downloads the files and
 * builds the plan again to verify them. Only after that does it check for the game executable,
 * fetch the launcher and save the installation settings. `_isBusy`, set through `SetBusy`, keeps
 * actions from overlapping, while `_installationCompleted` and `_installedPath` decide whether the
 * launch and open-folder buttons are enabled.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Chaos.Common.Installation;
using Chaos.Common.Models;
using Chaos.Common.Services;
using Microsoft.Win32;

namespace ChaosInstaller;

public partial class MainWindow : Window
{
    /// <summary>
    /// One shared client for the launcher download, with a ten-minute timeout instead of the
    /// 100-second default so a slow download of a large file is not cut off.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    private readonly SuiteApiClient _suiteApiClient = new();

    private readonly DownloadManager _downloadManager = new();

    private readonly ClientInstallationSettingsService _settingsService = new();

    /// <summary>
    /// True only after `CheckServerAsync` has assigned every URL and version field. `InstallAsync`
    /// refuses to run while it is false.
    /// </summary>
    private bool _serverOnline;
    /// <summary>
    /// Mirrors the disabled state set by `SetBusy`. Handlers and `UpdateFinishButtons` read it, so
    /// the button state alone is not relied on.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set to true only at the very end of a fully successful install. It is reset when a new
    /// install starts.
    /// </summary>
    private bool _installationCompleted;

    /// <summary>
    /// These three stay empty until a server check succeeds, and they are cleared again whenever a
    /// check starts or fails.
    /// </summary>
    private string _manifestUrl = string.Empty;
    private string _clientVersion = string.Empty;
    private string _launcherUrl = string.Empty;
    /// <summary>
    /// Remembers the folder of the last install attempt, so the finish buttons keep targeting it
    /// even if the text box is edited later.
    /// </summary>
    private string _installedPath = string.Empty;

    public MainWindow()
    {
        InitializeComponent();

        // Default target is C:\Games\Chaos C4. The user can overwrite it with the browse dialog or
        // by typing.
        InstallPathTextBox.Text = Path.Combine(@"C:\Games", "Chaos C4");

        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Runs the first server check as soon as the window appears. Busy state is on so that Install
    /// cannot run before the URLs are known.
    /// </summary>
    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        SetBusy(true);
        await CheckServerAsync();
        SetBusy(false);
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // The dialog starts in D:\ when that drive exists, otherwise in C:\Games.
        var dialog = new OpenFolderDialog
        {
            Title = "Choose Chaos C4 installation folder",
            InitialDirectory = Directory.Exists(@"D:\")
                ? @"D:\"
                : @"C:\Games",
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            InstallPathTextBox.Text = dialog.FolderName;
            StatusText.Text = "Installation folder selected.";
            ChaosLogService.Info("installer", $"Installation folder selected: {dialog.FolderName}");
        }
    }

    private async void CheckServerButton_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        await CheckServerAsync();
        SetBusy(false);
    }

    /// <summary>
    /// No `SetBusy` here, because `InstallAsync` checks and sets the busy state itself.
    /// </summary>
    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        await InstallAsync();
    }

    private void LaunchButton_Click(object sender, RoutedEventArgs e)
    {
        LaunchInstalledLauncher();
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the folder of the last install and falls back to the current text box value.
        var path = !string.IsNullOrWhiteSpace(_installedPath)
            ? _installedPath
            : InstallPathTextBox.Text.Trim();

        if (!Directory.Exists(path))
        {
            return;
        }

        // `UseShellExecute` lets the shell open the folder in a file browser. Without it, the
        // folder path would be treated as a program to run.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Runs the whole install. Every precondition is checked up front without touching the disk, so
    /// failing any of them only changes the status text.
    /// </summary>
    private async Task InstallAsync()
    {
        if (_isBusy)
        {
            return;
        }

        if (!_serverOnline)
        {
            StatusText.Text = "Cannot install while Chaos Suite API is offline.";
            return;
        }

        var installPath = InstallPathTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(installPath))
        {
            StatusText.Text = "Please select an installation folder.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_manifestUrl))
        {
            StatusText.Text = "Manifest URL is missing. Please check server connection.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_launcherUrl))
        {
            StatusText.Text = "Launcher download URL is missing. Please check server connection.";
            return;
        }

        try
        {
            SetBusy(true);
            // Clears the completed flag before any work, so a failed or cancelled rerun cannot
            // leave the finish buttons pointing at a half-written folder.
            _installationCompleted = false;
            _installedPath = installPath;
            UpdateFinishButtons();

            ChaosLogService.Info("installer", $"Installation started. Path: {installPath}");

            StatusText.Text = "Preparing installation folder...";
            InstallProgressBar.Value = 5;

            Directory.CreateDirectory(installPath);

            // `Progress<T>` built here captures the UI context, so these callbacks update controls
            // on the UI thread even if the scan runs elsewhere.
            var scanProgress = new Progress<string>(file =>
            {
                StatusText.Text = $"Scanning: {file}";
            });

            StatusText.Text = "Creating installation plan...";
            InstallProgressBar.Value = 15;

            var plan = await _downloadManager.CreatePlanAsync(
                installPath,
                _manifestUrl,
                scanProgress);

            InstallProgressBar.Value = 30;

            var count = plan.FilesToDownload.Count;
            // Converts bytes to megabytes for the prompt. For example, 52,428,800 bytes becomes
            // 50.00 MB.
            var mb = plan.BytesToDownload / 1024d / 1024d;

            // When the folder already matches the manifest, the prompt and download are skipped
            // and control goes straight to verification.
            if (!plan.IsComplete)
            {
                var result = MessageBox.Show(
                    $"Chaos Installer needs to download {count} files ({mb:F2} MB).\n\n" +
                    $"Target folder:\n{installPath}\n\n" +
                    "Continue?",
                    "Chaos C4 Installer",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result != MessageBoxResult.Yes)
                {
                    StatusText.Text = "Installation cancelled.";
                    InstallProgressBar.Value = 0;
                    ChaosLogService.Warning("installer", "Installation cancelled by user.");
                    return;
                }

                var downloadProgress = new Progress<DownloadProgressInfo>(info =>
                {
                    // Maps the download's 0–100 percent onto the bar's 30–90 band. For example,
                    // 50% gives 30 + 30 = 60, and the cap keeps the bar at or below 90.
                    InstallProgressBar.Value = Math.Min(90, 30 + (info.Percent * 0.60));

                    StatusText.Text =
                        $"Downloading {info.CurrentFileIndex}/{info.TotalFiles}: {info.CurrentFile}\n" +
                        $"{info.DownloadedMegabytes:F2} / {info.TotalMegabytes:F2} MB | " +
                        $"{info.MegabytesPerSecond:F2} MB/s | ETA {info.EstimatedRemainingText} | " +
                        $"{info.Percent:F2}%";
                });

                await _downloadManager.DownloadAsync(
                    installPath,
                    plan,
                    downloadProgress);
            }

            StatusText.Text = "Download completed. Verifying installed client...";
            InstallProgressBar.Value = 92;

            // A fresh plan against the same manifest, without scan progress, verifies what is now
            // on disk instead of trusting the download step.
            var finalPlan = await _downloadManager.CreatePlanAsync(
                installPath,
                _manifestUrl);

            // On a failed verification, the method returns before the launcher is installed or
            // settings are saved, so the completed flag stays false.
            if (!finalPlan.IsComplete)
            {
                StatusText.Text =
                    $"Installation incomplete. Missing: {finalPlan.CompareResult.MissingFiles.Count}, " +
                    $"Changed: {finalPlan.CompareResult.ChangedFiles.Count}. Run installer again or use Launcher Repair.";

                InstallProgressBar.Value = 0;

                ChaosLogService.Warning(
                    "installer",
                    "Installation incomplete after verification.");

                return;
            }

            // The game executable must exist before the launcher is installed and the installation
            // is recorded.
            var gameExecutablePath = GameExecutableResolver.Resolve(installPath);

            if (string.IsNullOrWhiteSpace(gameExecutablePath))
            {
                StatusText.Text =
                    "Installation completed, but game executable was not found. " +
                    $"Expected: {GameExecutableResolver.GetExpectedDescription(installPath)}";

                InstallProgressBar.Value = 0;

                ChaosLogService.Warning(
                    "installer",
                    "Installation completed but game executable was not found.");

                return;
            }

            StatusText.Text = "Installing Chaos Launcher...";
            InstallProgressBar.Value = 96;

            await InstallLauncherAsync(installPath);

            // Settings are written only after the client is verified and the launcher is in place.
            // The channel is fixed to "Alpha".
            _settingsService.Save(new ClientInstallationSettings
            {
                ClientPath = installPath,
                InstalledVersion = _clientVersion,
                Channel = "Alpha"
            });

            _installationCompleted = true;
            _installedPath = installPath;

            InstallProgressBar.Value = 100;

            StatusText.Text =
                $"Installation completed successfully.\n\n" +
                $"Launcher installed:\n{Path.Combine(installPath, "ChaosLauncher.exe")}\n\n" +
                "Press Launch Chaos C4 to start.";

            ChaosLogService.Info("installer", "Installation completed successfully.");
        }
        catch (Exception ex)
        {
            StatusText.Text = "Installation failed: " + ex.Message;
            InstallProgressBar.Value = 0;

            ChaosLogService.Error("installer", "Installation failed.", ex);
        }
        finally
        {
            // `SetBusy(false)` must come first, because `UpdateFinishButtons` enables nothing
            // while `_isBusy` is true.
            SetBusy(false);
            UpdateFinishButtons();
        }
    }

    /// <summary>
    /// Downloads the launcher into a `.download` file and only replaces ChaosLauncher.exe once the
    /// copy has finished. A failed request therefore leaves any existing launcher untouched.
    /// </summary>
    private async Task InstallLauncherAsync(string installPath)
    {
        var launcherPath = Path.Combine(installPath, "ChaosLauncher.exe");
        var tempPath = Path.Combine(installPath, "ChaosLauncher.exe.download");

        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        using var response = await Http.GetAsync(_launcherUrl);
        // A non-success status throws `HttpRequestException`, which propagates to the catch in
        // `InstallAsync`.
        response.EnsureSuccessStatusCode();

        // Both streams are disposed at the end of this block, which closes the temp file before it
        // is moved.
        await using (var input = await response.Content.ReadAsStreamAsync())
        await using (var output = File.Create(tempPath))
        {
            await input.CopyToAsync(output);
        }

        // `File.Move` without the overwrite flag throws when the destination exists, so the old
        // launcher is deleted first.
        if (File.Exists(launcherPath))
        {
            File.Delete(launcherPath);
        }

        File.Move(tempPath, launcherPath);

        ChaosLogService.Info("installer", $"Launcher installed: {launcherPath}");
    }

    /// <summary>
    /// Resets all server-derived fields before the call, so a failure part-way through cannot leave
    /// URLs from an earlier check. `_serverOnline` is set last, only after every field is filled.
    /// </summary>
    private async Task CheckServerAsync()
    {
        try
        {
            _serverOnline = false;
            _manifestUrl = string.Empty;
            _clientVersion = string.Empty;
            _launcherUrl = string.Empty;

            ConnectionStatusText.Text = "Connecting...";
            StatusText.Text = "Checking Chaos Suite API...";
            InstallProgressBar.Value = 0;

            ChaosLogService.Info("installer", "Checking Chaos Suite API.");

            var version = await _suiteApiClient.GetSuiteVersionAsync();

            _manifestUrl = version.ManifestApi;
            _clientVersion = version.ClientVersion;
            _launcherUrl = version.LauncherUrl;

            ClientVersionText.Text = "v" + version.ClientVersion;
            ConnectionStatusText.Text = "Online";

            StatusText.Text =
                $"Connected. Client v{version.ClientVersion}, Installer v{version.InstallerVersion}, Launcher v{version.LauncherVersion}.";

            InstallProgressBar.Value = 100;
            _serverOnline = true;

            ChaosLogService.Info(
                "installer",
                $"Connected. Client: {version.ClientVersion}, Installer: {version.InstallerVersion}, Launcher: {version.LauncherVersion}.");
        }
        catch (Exception ex)
        {
            // Clears the fields again, because the exception may come after some of them were
            // already assigned.
            _serverOnline = false;
            _manifestUrl = string.Empty;
            _clientVersion = string.Empty;
            _launcherUrl = string.Empty;

            ConnectionStatusText.Text = "Offline";
            StatusText.Text = "Connection failed: " + ex.Message;
            InstallProgressBar.Value = 0;

            ChaosLogService.Error("installer", "Connection failed.", ex);
        }
    }

    private void LaunchInstalledLauncher()
    {
        try
        {
            // Uses the same root choice as the open-folder button: the last install path first,
            // then the text box.
            var root = !string.IsNullOrWhiteSpace(_installedPath)
                ? _installedPath
                : InstallPathTextBox.Text.Trim();

            var launcherPath = Path.Combine(root, "ChaosLauncher.exe");

            if (!File.Exists(launcherPath))
            {
                StatusText.Text = "Cannot launch. ChaosLauncher.exe not found: " + launcherPath;
                return;
            }

            // The working directory is set to the install root so the launcher starts from its own
            // folder.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = launcherPath,
                WorkingDirectory = root,
                UseShellExecute = true
            });

            StatusText.Text = "Chaos Launcher started.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Failed to start Chaos Launcher: " + ex.Message;
            ChaosLogService.Error("installer", "Failed to start Chaos Launcher.", ex);
        }
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        // A null cursor removes the override and restores the window's normal cursor.
        Cursor = busy ? Cursors.Wait : null;

        // Only the setup buttons are toggled here. Launch and open-folder are left to
        // `UpdateFinishButtons`.
        BrowseButton.IsEnabled = !busy;
        CheckServerButton.IsEnabled = !busy;
        InstallButton.IsEnabled = !busy;
    }

    private void UpdateFinishButtons()
    {
        // Enables the finish buttons only when idle, after a completed install, and while the
        // folder still exists on disk.
        var canUse = !_isBusy &&
                     _installationCompleted &&
                     Directory.Exists(_installedPath);

        OpenFolderButton.IsEnabled = canUse;

        // Launch additionally needs ChaosLauncher.exe to be present in that folder at the time of
        // the check.
        LaunchButton.IsEnabled = canUse &&
                                 File.Exists(Path.Combine(_installedPath, "ChaosLauncher.exe"));
    }
}
