// Stand-in for the vendor's update server (no network here): serves on 127.0.0.1
//   GET /manifest.json            latestVersion, minimumVersion, build, releaseNotesUrl, assets.windows.url
//   GET /Sydara-<version>.zip     the package that manifest names
// The zip is made at start and holds Sydara.exe (a text stand-in, not a program) and version.txt.
// Usage: Sydara.UpdateServer [port=5091] [version=2.0.0]; the app's setting AppUpdate:ManifestUrl = http://127.0.0.1:PORT/manifest.json
using System.IO.Compression;
using System.Text;

var port = args.Length > 0 ? int.Parse(args[0]) : 5091;
var version = args.Length > 1 ? args[1] : "2.0.0";
var baseUrl = $"http://127.0.0.1:{port}";
var zipName = $"Sydara-{version}.zip";

byte[] package;
using (var buffer = new MemoryStream())
{
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
    {
        foreach (var (name, text) in new[] { ("Sydara.exe", $"Stand-in package of Sydara {version}; not a program."), ("version.txt", version) })
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
            writer.Write(text);
        }
    }
    package = buffer.ToArray();
}

var app = WebApplication.Create();
app.MapGet("/manifest.json", () => Results.Json(new
{
    latestVersion = version,
    minimumVersion = "1.0.0",
    build = 1,
    releaseNotesUrl = $"{baseUrl}/release-notes",
    assets = new { windows = new { url = $"{baseUrl}/{zipName}" } },
}));
app.MapGet("/" + zipName, () => Results.File(package, "application/zip"));
Console.WriteLine($"Update server stand-in on {baseUrl}/manifest.json (version {version}, {zipName} {package.Length} bytes)");
app.Run(baseUrl);
