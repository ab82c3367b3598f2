/*
 * Finds the game executable under an install folder, trying the folder root before its Binaries
 * subfolder, and returns the first existing full path or null. GetExpectedDescription joins both
 * candidate paths with " or " for messages.
 */
using System.IO;
using System.Linq;

namespace Chaos.Common.Installation;

public static class GameExecutableResolver
{
    private static readonly string[] Candidates =
    [
        "ChaosC4.exe",
        Path.Combine("Binaries", "ChaosC4.exe")
    ];

    public static string? Resolve(string installPath)
    {
        return Candidates
            .Select(candidate => Path.GetFullPath(Path.Combine(installPath, candidate)))
            .FirstOrDefault(File.Exists);
    }

    public static string GetExpectedDescription(string installPath)
    {
        return string.Join(" or ", Candidates.Select(candidate => Path.Combine(installPath, candidate)));
    }
}
