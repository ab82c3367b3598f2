/*
 * An immutable snapshot of download progress that derives megabytes, speed, percent and remaining
 * time from cumulative bytes and elapsed time.
 */
using System;

namespace Chaos.Common.Installation;

public sealed class DownloadProgressInfo(
    int currentFileIndex,
    int totalFiles,
    string currentFile,
    long downloadedBytes,
    long totalBytes,
    TimeSpan elapsed)
{
    private const double BytesPerMegabyte = 1024d * 1024d;

    public int CurrentFileIndex { get; } = currentFileIndex;

    public int TotalFiles { get; } = totalFiles;

    public string CurrentFile { get; } = currentFile;

    public double DownloadedMegabytes => downloadedBytes / BytesPerMegabyte;

    public double TotalMegabytes => totalBytes / BytesPerMegabyte;

    public double MegabytesPerSecond => elapsed.TotalSeconds > 0
        ? DownloadedMegabytes / elapsed.TotalSeconds
        : 0;

    /// <summary>
    /// With totalBytes 0 this reads 100. The cap holds it at 100 if more bytes arrive than the
    /// manifest sizes stated.
    /// </summary>
    public double Percent => totalBytes > 0
        ? Math.Min(100, downloadedBytes * 100d / totalBytes)
        : 100;

    /// <summary>
    /// Divides the remaining megabytes by the average rate. For example, 10 MB in total with 4 MB
    /// done in 2 s gives 2 MB/s and 00:00:03.
    /// </summary>
    public string EstimatedRemainingText => MegabytesPerSecond > 0
        ? TimeSpan.FromSeconds(Math.Max(0, TotalMegabytes - DownloadedMegabytes) / MegabytesPerSecond)
            .ToString(@"hh\:mm\:ss")
        : "--:--:--";
}
