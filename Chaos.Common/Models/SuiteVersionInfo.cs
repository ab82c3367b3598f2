/*
 * Version data from the suite API's version endpoint. ManifestApi feeds
 * DownloadManager.CreatePlanAsync, and LauncherUrl addresses the launcher download.
 */
namespace Chaos.Common.Models;

public sealed class SuiteVersionInfo
{
    public string ClientVersion { get; set; } = string.Empty;

    public string InstallerVersion { get; set; } = string.Empty;

    public string LauncherVersion { get; set; } = string.Empty;

    public string ManifestApi { get; set; } = string.Empty;

    public string LauncherUrl { get; set; } = string.Empty;
}
