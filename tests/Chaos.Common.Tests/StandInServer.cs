/*
 * Creates a temporary root with content and launches the API process, then polls until it answers
 * before setting environment variables. Dispose stops the process and removes the root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Chaos.Common.Tests;

// Starts the stand-in Chaos Suite API on a free loopback port, serving a content folder made here,
// and points the installer's settings (API address, local application data) at it and a temporary folder.
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;

    public StandInServer()
    {
        Root = Directory.CreateTempSubdirectory("chaos-tests-").FullName;
        var content = Path.Combine(Root, "content");
        Directory.CreateDirectory(Path.Combine(content, "client", "Data"));
        // These set the sizes the manifest will report: 300_000 bytes for ChaosC4.exe and 11 bytes
        // for client.dat.
        File.WriteAllBytes(Path.Combine(content, "client", "ChaosC4.exe"), new byte[300_000]);
        File.WriteAllText(Path.Combine(content, "client", "Data", "client.dat"), "client data");
        File.WriteAllText(Path.Combine(content, "ChaosLauncher.exe"), "launcher");

        // Binding to port 0 makes the OS pick a free port, which is then released so the child
        // process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList =
            {
                Path.Combine(AppContext.BaseDirectory, "ChaosSuiteApi.dll"),
                "--urls", Url, "--ContentFolder", content, "--ClientVersion", "1.2.3"
            }
        })!;

        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(30);

        // ContinueWith turns a failed request into false instead of an exception. Polling repeats
        // every 200 ms until a request succeeds, 30 s pass or the process exits.
        while (!http.GetAsync(Url + "api/suite/version").ContinueWith(t => t.IsCompletedSuccessfully).Result)
        {
            Assert.True(DateTime.UtcNow < deadline && !_process.HasExited, "The stand-in did not start.");
            Thread.Sleep(200);
        }

        Environment.SetEnvironmentVariable("CHAOS_SUITE_API_URL", Url);
        // On Unix, .NET resolves local application data from XDG_DATA_HOME, which sends the log
        // and settings under Root/appdata.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "appdata"));
    }

    public string Root { get; }

    public string Url { get; }

    public void Dispose()
    {
        // The process tree is killed and awaited before Root is deleted, so the server no longer
        // holds files inside it.
        _process.Kill(true);
        _process.WaitForExit();
        Directory.Delete(Root, true);
    }
}
