// Stand-in for the Pelsatia update server, which can't be had here. It publishes a build folder as
// the files the launcher asks for (chunks by SHA-256, a build manifest, a baseline zip and
// version.json) and serves them over HTTP on 127.0.0.1. It is not part of the launcher.
//
//   publish <siteDir> <baseUrl> <buildId> <buildDir> [--baseline]
//   serve <siteDir> <port>
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DeltaCommon;
using Microsoft.Extensions.FileProviders;
using ValviRix;

const int ChunkSize = 64 * 1024;

return args switch
{
    ["publish", var siteDir, var baseUrl, var buildId, var buildDir, .. var rest] =>
        Publish(siteDir, baseUrl.TrimEnd('/'), buildId, buildDir, rest.Contains("--baseline")),
    ["serve", var siteDir, var port] => Serve(siteDir, int.Parse(port)),
    _ => Usage(),
};

static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

// Splits every file of buildDir into fixed-size chunks stored by hash, writes the build's manifest
// and points version.json at it; with --baseline also zips the build as the install baseline.
int Publish(string siteDir, string baseUrl, string buildId, string buildDir, bool baseline)
{
    var manifest = new BuildManifest { BuildId = buildId };
    foreach (var file in Directory.EnumerateFiles(buildDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
    {
        var bytes = File.ReadAllBytes(file);
        var entry = new FileEntry
        {
            Path = Path.GetRelativePath(buildDir, file).Replace(Path.DirectorySeparatorChar, '/'),
            Size = bytes.Length,
            Sha256 = Hex(SHA256.HashData(bytes)),
        };
        for (int off = 0; off < bytes.Length; off += ChunkSize)
        {
            var chunk = bytes[off..Math.Min(off + ChunkSize, bytes.Length)];
            var hash = Hex(SHA256.HashData(chunk));
            var chunkPath = Path.Combine(siteDir, "chunks", hash[..2], hash);
            Directory.CreateDirectory(Path.GetDirectoryName(chunkPath));
            File.WriteAllBytes(chunkPath, chunk);
            entry.Chunks.Add(new ChunkRef { S = chunk.Length, H = hash });
        }
        manifest.Files.Add(entry);
    }
    Directory.CreateDirectory(Path.Combine(siteDir, "manifests"));
    File.WriteAllText(Path.Combine(siteDir, "manifests", buildId + ".json"), JsonSerializer.Serialize(manifest, BuildManifest.JsonOpts));

    var versionPath = Path.Combine(siteDir, "version.json");
    var version = File.Exists(versionPath)
        ? JsonSerializer.Deserialize<VersionInfo>(File.ReadAllText(versionPath))
        : new VersionInfo();
    version.RequiredBuildId = buildId;
    version.ManifestUrl = $"{baseUrl}/manifests/{buildId}.json";
    version.ChunkBaseUrl = $"{baseUrl}/chunks";
    if (baseline)
    {
        var zipPath = Path.Combine(siteDir, "baselines", buildId + ".zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
        File.Delete(zipPath);
        // On Unix the zip keeps each file's mode, so the game's exe stays executable once extracted.
        ZipFile.CreateFromDirectory(buildDir, zipPath);
        version.Baseline = new BaselineInfo
        {
            BuildId = buildId,
            ZipUrl = $"{baseUrl}/baselines/{buildId}.zip",
            ZipSha256 = Hex(SHA256.HashData(File.ReadAllBytes(zipPath))),
            ZipSize = new FileInfo(zipPath).Length,
            ManifestUrl = version.ManifestUrl,
        };
    }
    File.WriteAllText(versionPath, JsonSerializer.Serialize(version, new JsonSerializerOptions { WriteIndented = true }));
    Console.WriteLine($"published build {buildId}: {manifest.Files.Count} files{(baseline ? ", with baseline" : "")}");
    return 0;
}

// Serves siteDir's files as they are on disk, so a later publish is seen at once.
int Serve(string siteDir, int port)
{
    var app = WebApplication.Create();
    app.Urls.Add($"http://127.0.0.1:{port}");
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(siteDir)),
        // Chunks have no extension.
        ServeUnknownFileTypes = true,
    });
    app.Run();
    return 0;
}

int Usage()
{
    Console.Error.WriteLine("usage: UpdateServer publish <siteDir> <baseUrl> <buildId> <buildDir> [--baseline]");
    Console.Error.WriteLine("       UpdateServer serve <siteDir> <port>");
    return 2;
}
