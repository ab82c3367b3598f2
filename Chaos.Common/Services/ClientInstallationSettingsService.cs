/*
 * Writes the settings as indented JSON to installation.json in the Chaos folder shared with the
 * log, overwriting any earlier file. The folder is created first.
 */
using System.IO;
using System.Text.Json;
using Chaos.Common.Models;

namespace Chaos.Common.Services;

public sealed class ClientInstallationSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public void Save(ClientInstallationSettings settings)
    {
        Directory.CreateDirectory(ChaosLogService.ChaosFolder);

        File.WriteAllText(
            Path.Combine(ChaosLogService.ChaosFolder, "installation.json"),
            JsonSerializer.Serialize(settings, JsonOptions));
    }
}
