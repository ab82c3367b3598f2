/*
 * Manifest entries found absent on disk, and those present but differing in size or hash.
 */
using System.Collections.Generic;

namespace Chaos.Common.Installation;

public sealed class CompareResult
{
    public List<ClientManifestFile> MissingFiles { get; } = [];

    public List<ClientManifestFile> ChangedFiles { get; } = [];
}
