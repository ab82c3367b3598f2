/*
 * One manifest entry: a client file's path relative to the install folder, its byte size, SHA-256
 * hex digest and download URL.
 */
namespace Chaos.Common.Installation;

public sealed class ClientManifestFile
{
    public string Path { get; set; } = string.Empty;

    public long Size { get; set; }

    public string Sha256 { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;
}
