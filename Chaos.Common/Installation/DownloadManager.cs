/*
 * Turns a JSON manifest into an installation plan, then downloads the plan's files into an install
 * folder. CreatePlanAsync fetches the manifest and sorts each entry into missing or changed by
 * checking the local file's existence, length and SHA-256. DownloadAsync streams each planned file
 * to a temporary sibling and moves it over the target, reporting progress summed across all files.
 * Both methods share one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Chaos.Common.Installation;

public sealed class DownloadManager
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    public async Task<InstallationPlan> CreatePlanAsync(
        string installPath,
        string manifestUrl,
        IProgress<string>? scanProgress = null)
    {
        // A null JSON body is treated as an empty manifest, which yields a plan with nothing to
        // download.
        var manifest = await Http.GetFromJsonAsync<List<ClientManifestFile>>(manifestUrl) ?? [];
        var compareResult = new CompareResult();

        foreach (var file in manifest)
        {
            scanProgress?.Report(file.Path);

            var localPath = Path.Combine(installPath, file.Path);

            // An existing file counts as changed when its length or its hash differs. The cheap
            // length test runs first, so a size mismatch skips hashing. The hash comparison
            // ignores case because ComputeSha256Async yields uppercase hex.
            if (!File.Exists(localPath))
            {
                compareResult.MissingFiles.Add(file);
            }
            else if (new FileInfo(localPath).Length != file.Size ||
                     !string.Equals(await ComputeSha256Async(localPath), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                compareResult.ChangedFiles.Add(file);
            }
        }

        return new InstallationPlan(compareResult);
    }

    public async Task DownloadAsync(
        string installPath,
        InstallationPlan plan,
        IProgress<DownloadProgressInfo>? progress = null)
    {
        var stopwatch = Stopwatch.StartNew();
        var buffer = new byte[81920];
        // Counted across every file rather than per file, so percent and speed describe the whole
        // plan.
        long downloadedBytes = 0;

        for (var index = 0; index < plan.FilesToDownload.Count; index++)
        {
            var file = plan.FilesToDownload[index];
            var targetPath = Path.Combine(installPath, file.Path);
            // The file is written under this name and only renamed once complete, so an
            // interrupted download never leaves a partial file at the target path.
            var tempPath = targetPath + ".download";

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

            using (var response = await Http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();

                await using var input = await response.Content.ReadAsStreamAsync();
                await using var output = File.Create(tempPath);

                int read;

                do
                {
                    read = await input.ReadAsync(buffer);
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    downloadedBytes += read;

                    progress?.Report(new DownloadProgressInfo(
                        index + 1,
                        plan.FilesToDownload.Count,
                        file.Path,
                        downloadedBytes,
                        plan.BytesToDownload,
                        stopwatch.Elapsed));
                }
                while (read > 0);
            }

            // The streams close when the using block ends, so the finished temp file can replace
            // any existing target.
            File.Move(tempPath, targetPath, true);
        }
    }

    private static async Task<string> ComputeSha256Async(string path)
    {
        await using var stream = File.OpenRead(path);

        return Convert.ToHexString(await SHA256.HashDataAsync(stream));
    }
}
