/*
 * Integration tests that drive the installer types against the StandInServer fixture's HTTP
 * server. They cover the version lookup, logging of a connection failure, a full install with
 * progress and settings, and repair of a damaged install. Each test gets its own empty install
 * folder under the fixture root. The server, environment variables and appdata folder are shared
 * by the whole class.
 */
using System.Text.Json;
using Chaos.Common.Installation;
using Chaos.Common.Models;
using Chaos.Common.Services;

namespace Chaos.Common.Tests;

public sealed class InstallerJobTests(StandInServer server) : IClassFixture<StandInServer>
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test installs into a fresh folder.
    /// </summary>
    private readonly string _installPath = Path.Combine(server.Root, "install-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task CheckServer_ReturnsVersionsAndUrlsOfTheServer()
    {
        var version = await new SuiteApiClient().GetSuiteVersionAsync();

        Assert.Equal("1.2.3", version.ClientVersion);
        Assert.Equal("0.1.0", version.LauncherVersion);
        Assert.Equal(server.Url + "api/client/manifest", version.ManifestApi);
        Assert.Equal(server.Url + "ChaosLauncher.exe", version.LauncherUrl);
    }

    [Fact]
    public async Task CheckServer_Offline_ThrowsAndTheFailureIsLogged()
    {
        // SuiteApiClient reads this variable when constructed, so the next instance targets port
        // 1, where the test expects nothing to listen. The finally block restores the server
        // address for later tests.
        Environment.SetEnvironmentVariable("CHAOS_SUITE_API_URL", "http://127.0.0.1:1");

        try
        {
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => new SuiteApiClient().GetSuiteVersionAsync());
            ChaosLogService.Error("installer", "Connection failed.", ex);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CHAOS_SUITE_API_URL", server.Url);
        }

        // The fixture points local application data at Root/appdata, so the log is written there.
        var log = File.ReadAllText(Path.Combine(server.Root, "appdata", "Chaos", "installer.log"));
        Assert.Contains("[ERROR] installer: Connection failed. | System.Net.Http.HttpRequestException", log);
    }

    [Fact]
    public async Task Install_DownloadsTheClientVerifiesItAndSavesTheSettings()
    {
        var version = await new SuiteApiClient().GetSuiteVersionAsync();
        var manager = new DownloadManager();
        var scanned = new Recorder<string>();
        var progress = new Recorder<DownloadProgressInfo>();

        var plan = await manager.CreatePlanAsync(_installPath, version.ManifestApi, scanned);

        // The server lists client files in ordinal path order. The total is 300_000 zero bytes for
        // the executable plus the 11-byte client.dat, giving 300_011.
        Assert.Equal(["ChaosC4.exe", "Data/client.dat"], scanned);
        Assert.Equal(2, plan.FilesToDownload.Count);
        Assert.Equal(300_011, plan.BytesToDownload);

        await manager.DownloadAsync(_installPath, plan, progress);

        // The first report comes from the first chunk of ChaosC4.exe. The last comes from the
        // final zero-byte read of client.dat, when cumulative bytes equal BytesToDownload; this
        // gives 100 percent and 300_011 bytes expressed in megabytes.
        Assert.Equal((1, 2), (progress[0].CurrentFileIndex, progress[0].TotalFiles));
        Assert.Equal(("Data/client.dat", 100d), (progress[^1].CurrentFile, progress[^1].Percent));
        Assert.Equal(300_011 / 1024d / 1024d, progress[^1].DownloadedMegabytes);
        Assert.Equal("client data", File.ReadAllText(Path.Combine(_installPath, "Data", "client.dat")));
        Assert.True((await manager.CreatePlanAsync(_installPath, version.ManifestApi)).IsComplete);
        Assert.Equal(Path.Combine(_installPath, "ChaosC4.exe"), GameExecutableResolver.Resolve(_installPath));

        using var http = new HttpClient();
        Assert.Equal("launcher", await http.GetStringAsync(version.LauncherUrl));

        new ClientInstallationSettingsService().Save(new ClientInstallationSettings
        {
            ClientPath = _installPath,
            InstalledVersion = version.ClientVersion,
            Channel = "Alpha"
        });

        var saved = JsonSerializer.Deserialize<ClientInstallationSettings>(
            File.ReadAllText(Path.Combine(server.Root, "appdata", "Chaos", "installation.json")))!;
        Assert.Equal((_installPath, "1.2.3", "Alpha"), (saved.ClientPath, saved.InstalledVersion, saved.Channel));
    }

    [Fact]
    public async Task Plan_FindsChangedAndMissingFilesAndDownloadRepairsThem()
    {
        var manager = new DownloadManager();
        var manifestUrl = server.Url + "api/client/manifest";
        await manager.DownloadAsync(_installPath, await manager.CreatePlanAsync(_installPath, manifestUrl));

        // This keeps the original 11-byte length, so only the hash check can flag the file as
        // changed.
        File.WriteAllText(Path.Combine(_installPath, "Data", "client.dat"), "client dat!");
        File.Delete(Path.Combine(_installPath, "ChaosC4.exe"));

        var plan = await manager.CreatePlanAsync(_installPath, manifestUrl);

        Assert.Equal("ChaosC4.exe", Assert.Single(plan.CompareResult.MissingFiles).Path);
        Assert.Equal("Data/client.dat", Assert.Single(plan.CompareResult.ChangedFiles).Path);
        // Neither candidate path exists now: the root copy was deleted and no Binaries folder was
        // ever installed.
        Assert.Null(GameExecutableResolver.Resolve(_installPath));
        Assert.Contains("ChaosC4.exe", GameExecutableResolver.GetExpectedDescription(_installPath));

        await manager.DownloadAsync(_installPath, plan);

        Assert.True((await manager.CreatePlanAsync(_installPath, manifestUrl)).IsComplete);
        Assert.Equal("client data", File.ReadAllText(Path.Combine(_installPath, "Data", "client.dat")));
    }

    /// <summary>
    /// Records each report synchronously in call order, so the list can be indexed as soon as the
    /// awaited call returns.
    /// </summary>
    private sealed class Recorder<T> : List<T>, IProgress<T>
    {
        public void Report(T value) => Add(value);
    }
}
