/*
 * Wraps a compare result. The download list is fixed at construction as missing files followed by
 * changed files, and BytesToDownload sums their manifest sizes on each read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Chaos.Common.Installation;

public sealed class InstallationPlan(CompareResult compareResult)
{
    public CompareResult CompareResult { get; } = compareResult;

    public List<ClientManifestFile> FilesToDownload { get; } =
        [.. compareResult.MissingFiles, .. compareResult.ChangedFiles];

    public long BytesToDownload => FilesToDownload.Sum(file => file.Size);

    public bool IsComplete => FilesToDownload.Count == 0;
}
