/*
 * Fetches suite version data from a base address read from CHAOS_SUITE_API_URL when the client is
 * constructed, falling back to a loopback default.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Chaos.Common.Models;

namespace Chaos.Common.Services;

public sealed class SuiteApiClient
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly Uri _baseAddress = new(
        (Environment.GetEnvironmentVariable("CHAOS_SUITE_API_URL") ?? "http://127.0.0.1:5180").TrimEnd('/') + "/");

    public async Task<SuiteVersionInfo> GetSuiteVersionAsync()
    {
        return await Http.GetFromJsonAsync<SuiteVersionInfo>(new Uri(_baseAddress, "api/suite/version"))
               ?? throw new InvalidDataException("Chaos Suite API returned no version.");
    }
}
