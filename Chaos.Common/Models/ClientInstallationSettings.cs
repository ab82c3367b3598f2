/*
 * Install location, installed client version and channel, saved as indented JSON by
 * ClientInstallationSettingsService.
 */
namespace Chaos.Common.Models;

public sealed class ClientInstallationSettings
{
    public string ClientPath { get; set; } = string.Empty;

    public string InstalledVersion { get; set; } = string.Empty;

    public string Channel { get; set; } = string.Empty;
}
