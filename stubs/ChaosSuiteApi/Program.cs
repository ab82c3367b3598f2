// Stand-in for the Chaos Suite API, the game's server, which cannot be had here.
// It serves the suite version from its settings, a manifest computed from the client files of its
// content folder at each request, and the files themselves (client/ and ChaosLauncher.exe).
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});

var app = builder.Build();
var config = app.Configuration;
var contentFolder = Path.GetFullPath(config["ContentFolder"]!, AppContext.BaseDirectory);
var clientFolder = Path.Combine(contentFolder, "client");

string Absolute(HttpRequest request, string path) => $"{request.Scheme}://{request.Host}/{path}";

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(contentFolder),
    ServeUnknownFileTypes = true
});

app.MapGet("/api/suite/version", (HttpRequest request) => new
{
    ClientVersion = config["ClientVersion"],
    InstallerVersion = config["InstallerVersion"],
    LauncherVersion = config["LauncherVersion"],
    ManifestApi = Absolute(request, "api/client/manifest"),
    LauncherUrl = Absolute(request, "ChaosLauncher.exe")
});

app.MapGet("/api/client/manifest", (HttpRequest request) =>
    Directory.EnumerateFiles(clientFolder, "*", SearchOption.AllDirectories)
        .Order(StringComparer.Ordinal)
        .Select(file =>
        {
            var path = Path.GetRelativePath(clientFolder, file).Replace('\\', '/');

            using var stream = File.OpenRead(file);

            return new
            {
                Path = path,
                Size = stream.Length,
                Sha256 = Convert.ToHexString(SHA256.HashData(stream)),
                Url = Absolute(request, "client/" + path)
            };
        })
        .ToList());

app.Run();
