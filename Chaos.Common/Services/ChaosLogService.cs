/*
 * Appends single-line, timestamped log entries to installer.log in a Chaos folder under local
 * application data, a folder the settings service also uses. Each call creates the folder if
 * needed, then opens, appends to and closes the file.
 */
using System;
using System.IO;

namespace Chaos.Common.Services;

public static class ChaosLogService
{
    public static void Info(string source, string message)
    {
        Write("INFO", source, message, null);
    }

    public static void Warning(string source, string message)
    {
        Write("WARN", source, message, null);
    }

    public static void Error(string source, string message, Exception? exception)
    {
        Write("ERROR", source, message, exception);
    }

    internal static string ChaosFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Chaos");

    private static void Write(string level, string source, string message, Exception? exception)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {source}: {message}";

        if (exception is not null)
        {
            // Line endings in the exception text become spaces, so each entry stays on one line.
            line += " | " + exception.ToString().ReplaceLineEndings(" ");
        }

        Directory.CreateDirectory(ChaosFolder);
        File.AppendAllText(Path.Combine(ChaosFolder, "installer.log"), line + Environment.NewLine);
    }
}
