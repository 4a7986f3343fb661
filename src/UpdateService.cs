/*
 * Installs and updates the game from a remote version document and reports progress through
 * ProgressReport callbacks. UpdateAsync does a full baseline install when there is no playable
 * install or no stored manifest. If the installed build id still differs from RequiredBuildId, it
 * then runs a chunk-based delta that reuses bytes from the old files and downloads only missing
 * chunks. A delta failing with IOException or InvalidDataException triggers one baseline reinstall
 * and one more delta. Both paths record the installed manifest and the build id only after the
 * game folder has been changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using DeltaCommon;

namespace ValviRix;

/// <summary>
/// Stages shown to the UI; the update code in this class emits only Download, Verify and Extract.
/// </summary>
public enum Phase
{
    CheckingLauncher,
    CheckingUpdates,
    Downloading,
    Applying,
    Fallback,
    Ready,
    NoGame,
    LauncherUpdateRequired,
    Error,
    Download,
    Verify,
    Extract,
}

/// <summary>Which path an update takes, so the status line can name it.</summary>
public enum UpdateKind
{
    InitialInstall,
    Delta,
    SelfHealReinstall,
}

public readonly record struct ProgressReport(Phase Phase, double Fraction, long Done, long Total)
{
    /// <summary>
    /// The fraction is done/total clamped to 0..1, or 0 when total is not positive; for example,
    /// done 300 of total 1200 gives 0.25, and callers pass 0,0 to announce a phase before its size
    /// is known.
    /// </summary>
    public static ProgressReport Of(Phase phase, long done, long total) =>
        new(phase,
            total > 0 ? Math.Clamp((double)done / total, 0, 1) : 0,
            done,
            total);
}

/// <summary>
/// One HttpClient with no overall timeout serves every request; the version fetch and chunk
/// downloads add per-attempt limits, while the zip and manifest requests rely only on the caller's
/// token.
/// </summary>
public sealed class UpdateService
{
    // Per-call timeouts are applied through linked cancellation token sources.
    private readonly HttpClient _http = new HttpClient
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    // ----- metadata checks -----

    public async Task<VersionInfo?> FetchRemoteVersionAsync(CancellationToken ct)
    {
        // There are three attempts of at most 15 seconds each, with waits of 2s and then 4s;
        // malformed JSON throws and is retried, while a literal null document returns null at
        // once.
        const int maxAttempts = 3;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(15));
                var json = await _http.GetStringAsync(LauncherConfig.VersionUrl, attemptCts.Token).ConfigureAwait(false);
                return JsonSerializer.Deserialize<VersionInfo>(json);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Program.Log($"[version] fetch attempt {attempt}/{maxAttempts} failed: {ex.GetType().Name}: {ex.Message}");
                if (attempt >= maxAttempts) break;
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct).ConfigureAwait(false);
            }
        }
        Program.Log("[version] all attempts failed — reporting server unreachable.");
        // Null means unreachable or unparseable after every attempt, as distinct from
        // cancellation, which throws.
        return null;
    }

    /// <summary>
    /// A missing file, any read or parse error, or a blank id all yield null, which
    /// HasPlayableInstall treats as not installed.
    /// </summary>
    public string? GetInstalledBuildId()
    {
        try
        {
            if (!File.Exists(LauncherConfig.InstalledStatePath)) return null;
            var state = JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(LauncherConfig.InstalledStatePath));
            return string.IsNullOrWhiteSpace(state?.BuildId) ? null : state!.BuildId;
        }
        catch { return null; }
    }

    // A playable install has a recorded build id and the game exe on disk.
    public bool HasPlayableInstall()
        => GetInstalledBuildId() is not null && File.Exists(LauncherConfig.GameExePath);

    /// <summary>
    /// Requires a playable install as well as an exact, case-sensitive build id match.
    /// </summary>
    public bool IsUpToDate(VersionInfo remote)
        => HasPlayableInstall() &&
           string.Equals(GetInstalledBuildId(), remote.RequiredBuildId, StringComparison.Ordinal);

    /// <summary>
    /// Null on a missing or unreadable manifest; UpdateAsync then reinstalls the baseline, since
    /// the delta needs the old chunk layout.
    /// </summary>
    private BuildManifest? LoadInstalledManifest()
    {
        try
        {
            if (!File.Exists(LauncherConfig.InstalledManifestPath)) return null;
            return JsonSerializer.Deserialize<BuildManifest>(File.ReadAllText(LauncherConfig.InstalledManifestPath), BuildManifest.JsonOpts);
        }
        catch { return null; }
    }

    // ----- main entry point: install OR update as needed -----

    public async Task UpdateAsync(VersionInfo remote, Action<ProgressReport> onProgress, Action<UpdateKind>? onKind, CancellationToken ct)
    {
        // 1. If there's no playable install or no installed manifest, do a full
        //    baseline install first so the delta update below always has a
        //    known base to patch from.
        if (!HasPlayableInstall() || LoadInstalledManifest() == null)
        {
            // Without a baseline there is nothing to install from, so a machine with no usable
            // install cannot proceed.
            if (remote.Baseline == null || string.IsNullOrEmpty(remote.Baseline.ZipUrl))
                throw new InvalidOperationException("No baseline build is available to install from.");
            onKind?.Invoke(UpdateKind.InitialInstall);
            await FullInstallAsync(remote.Baseline, onProgress, ct).ConfigureAwait(false);
        }

        // 2. Bring the install up to date via the delta update. If the install
        //    is already at remote.RequiredBuildId the delta is skipped.
        if (!string.Equals(GetInstalledBuildId(), remote.RequiredBuildId, StringComparison.Ordinal))
        {
            // This check sits before the try, so missing delta URLs surface as
            // InvalidOperationException and never trigger the self-heal below.
            if (string.IsNullOrEmpty(remote.ManifestUrl) || string.IsNullOrEmpty(remote.ChunkBaseUrl))
                throw new InvalidOperationException("Delta update info missing from version.json.");
            try
            {
                onKind?.Invoke(UpdateKind.Delta);
                await DeltaUpdateAsync(remote, onProgress, ct).ConfigureAwait(false);
                Program.Log($"Delta update OK -> build {GetInstalledBuildId()}.");
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                // SELF-HEAL: re-download the full baseline, then retry the patch once.
                if (remote.Baseline == null || string.IsNullOrEmpty(remote.Baseline.ZipUrl))
                    throw;
                // When no baseline exists, the rethrow above keeps the original error; otherwise
                // the full reinstall deletes and re-extracts the whole game folder, discarding
                // whatever made the delta fail.
                Program.Log($"[SELF-HEAL] Delta update failed ({ex.GetType().Name}: {ex.Message}) — re-downloading the full baseline.");
                onKind?.Invoke(UpdateKind.SelfHealReinstall);
                await FullInstallAsync(remote.Baseline, onProgress, ct).ConfigureAwait(false);
                // The baseline may already be the required build, in which case the second delta
                // is skipped; a second delta failure is outside the catch and reaches the caller.
                if (!string.Equals(GetInstalledBuildId(), remote.RequiredBuildId, StringComparison.Ordinal))
                {
                    onKind?.Invoke(UpdateKind.Delta);
                    await DeltaUpdateAsync(remote, onProgress, ct).ConfigureAwait(false);
                }
                Program.Log($"[SELF-HEAL] Recovered -> build {GetInstalledBuildId()}.");
            }
        }
    }

    // Full baseline install. Downloads the baseline zip, verifies SHA-256, and
    // full-replaces the game folder.
    private async Task FullInstallAsync(BaselineInfo baseline, Action<ProgressReport> onProgress, CancellationToken ct)
    {
        // The zip always goes to the same client.zip path, which each install overwrites and then
        // deletes at the end.
        Directory.CreateDirectory(LauncherConfig.DownloadDir);
        var zipPath = Path.Combine(LauncherConfig.DownloadDir, "client.zip");

        // The size from BaselineInfo serves only as a progress total when the response has no
        // Content-Length.
        await DownloadToFileAsync(baseline.ZipUrl, zipPath, baseline.ZipSize,
            (done, total) => onProgress(ProgressReport.Of(Phase.Download, done, total)), ct).ConfigureAwait(false);

        // Reporting 0 of 0 shows the Verify phase at fraction 0 before hashing starts.
        onProgress(ProgressReport.Of(Phase.Verify, 0, 0));
        var actualSha = await Sha256FileAsync(zipPath,
            (done, total) => onProgress(ProgressReport.Of(Phase.Verify, done, total)), ct).ConfigureAwait(false);
        // An empty ZipSha256 disables the integrity check; a mismatch throws InvalidDataException
        // before the game folder is touched.
        if (!string.IsNullOrEmpty(baseline.ZipSha256) &&
            !string.Equals(actualSha, baseline.ZipSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Downloaded file failed integrity check.");
        }

        onProgress(ProgressReport.Of(Phase.Extract, 0, 0));
        // The state files below are written only after extraction and the manifest fetch, so they
        // never name this baseline before its files are in place.
        ExtractFullReplace(zipPath, LauncherConfig.GameDir,
            (done, total) => onProgress(ProgressReport.Of(Phase.Extract, done, total)), ct);

        // fetch + persist the manifest for future delta updates
        var manifestJson = await _http.GetStringAsync(baseline.ManifestUrl, ct).ConfigureAwait(false);
        // The manifest is stored exactly as downloaded, and the build id file is written after it.
        File.WriteAllText(LauncherConfig.InstalledManifestPath, manifestJson);
        File.WriteAllText(LauncherConfig.InstalledStatePath,
            JsonSerializer.Serialize(new InstalledState { BuildId = baseline.BuildId }, StateJson));
        // A failed delete is ignored because the next install overwrites the same path.
        try { File.Delete(zipPath); } catch { }
    }

    // Delta update: downloads only chunks the old tree doesn't already hold,
    // rebuilds changed files into side temps, verifies each rebuilt file's
    // SHA-256, then swaps them into place.
    private async Task DeltaUpdateAsync(VersionInfo remote, Action<ProgressReport> onProgress, CancellationToken ct)
    {
        // UpdateAsync reaches this only after ensuring an installed manifest was present or has
        // just been written by a baseline install.
        var oldManifest = LoadInstalledManifest();

        // ---- plan phase: fetch manifest, diff chunk lists, fetch chunks
        var newManifest = await FetchManifestAsync(remote.ManifestUrl, ct).ConfigureAwait(false);

        // lookup of the OLD tree's chunks for reuse (identical chunks keep
        // their hashes even when moved between files)
        var oldIndex = new Dictionary<string, (string path, long off, int len)>(StringComparer.Ordinal);
        // Offsets are running sums of chunk sizes, so each file's chunks are taken to lie back to
        // back in order; for example, chunks of 4, 6 and 3 bytes start at 0, 4 and 10. TryAdd
        // keeps the first location of a hash that appears more than once.
        foreach (var f in oldManifest.Files)
        {
            long off = 0;
            foreach (var ch in f.Chunks)
            {
                oldIndex.TryAdd(ch.H, (f.Path, off, ch.S));
                off += ch.S;
            }
        }

        // Maps each hash absent from the old tree to its size, with duplicates listed once, so it
        // serves as both the download list and the progress total.
        var needed = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var f in newManifest.Files)
            foreach (var ch in f.Chunks)
                if (!oldIndex.ContainsKey(ch.H) && !needed.ContainsKey(ch.H))
                    needed[ch.H] = ch.S;

        // Chunk files left in the cache by an interrupted run are reused by DownloadChunksAsync
        // instead of being fetched again.
        Directory.CreateDirectory(LauncherConfig.ChunkCacheDir);
        await DownloadChunksAsync(remote.ChunkBaseUrl!, needed,
            (done, total) => onProgress(ProgressReport.Of(Phase.Download, done, total)), ct).ConfigureAwait(false);

        // ---- apply phase: rebuild changed files into side temps; unchanged files untouched
        onProgress(ProgressReport.Of(Phase.Extract, 0, 0));
        // File paths match case-insensitively here, while chunk hashes match ordinally.
        var oldByPath = oldManifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        // ReadOldChunk opens old files lazily and keeps them open for the whole rebuild; the
        // finally block closes them before any side temp is moved over them.
        Dictionary<string, FileStream> openOld = new(StringComparer.OrdinalIgnoreCase);
        var sideFiles = new List<(string side, string final)>();
        // The progress total covers only files that get rebuilt: new paths, and paths whose chunk
        // hash sequence changed.
        long rebuildTotal = newManifest.Files.Where(f =>
            !oldByPath.TryGetValue(f.Path, out var o) || !ChunkListsEqual(o, f)).Sum(f => f.Size);
        long rebuildDone = 0;
        try
        {
            foreach (var newFile in newManifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                // A file whose chunk hashes match the old entry in the same order is left
                // untouched on disk.
                if (oldByPath.TryGetValue(newFile.Path, out var oldFile) && ChunkListsEqual(oldFile, newFile))
                    continue;
                // changed file -> side temp, moved into place once every file is rebuilt
                var finalPath = ResolveUnder(LauncherConfig.GameDir, newFile.Path);
                // Writing beside the final path keeps the old file intact, which matters because
                // later files may still copy chunks out of it.
                var side = finalPath + ".delta-tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(side)!);
                using (var outFs = new FileStream(side, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                using (var fileSha = SHA256.Create())
                {
                    foreach (var ch in newFile.Chunks)
                    {
                        // Reused chunks are read from the current game files, which are still the
                        // old versions since nothing has been moved yet; all other chunks come
                        // from the cache by hash.
                        var buf = oldIndex.TryGetValue(ch.H, out var loc)
                            ? ReadOldChunk(openOld, loc)
                            : File.ReadAllBytes(ResolveUnder(LauncherConfig.ChunkCacheDir, ch.H));
                        outFs.Write(buf, 0, buf.Length);
                        fileSha.TransformBlock(buf, 0, buf.Length, null, 0);
                        rebuildDone += buf.Length;
                        onProgress(ProgressReport.Of(Phase.Extract, rebuildDone, rebuildTotal));
                    }
                    fileSha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    // The whole-file hash catches a wrong reused chunk or a cache file with
                    // unexpected bytes; the InvalidDataException it throws is one that UpdateAsync
                    // handles by self-healing.
                    if (!string.Equals(Convert.ToHexString(fileSha.Hash!).ToLowerInvariant(), newFile.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"Reconstructed file failed verification: {newFile.Path}");
                }
                // Only files that passed verification are queued for the swap.
                sideFiles.Add((side, finalPath));
            }
        }
        finally { foreach (var fsOld in openOld.Values) fsOld.Dispose(); }

        // Moves start only after every changed file has been rebuilt and verified, so a
        // verification failure leaves the installed files as they were.
        foreach (var (side, finalPath) in sideFiles)
            File.Move(side, finalPath, overwrite: true);
        // Files listed in the old manifest but not in the new one are deleted; delete failures are
        // ignored.
        var keep = new HashSet<string>(newManifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var oldF in oldManifest.Files)
            if (!keep.Contains(oldF.Path))
            {
                try { File.Delete(ResolveUnder(LauncherConfig.GameDir, oldF.Path)); } catch { }
            }

        // The manifest is written before the state file, so the recorded build id changes only
        // once the matching manifest is on disk.
        File.WriteAllText(LauncherConfig.InstalledManifestPath,
            JsonSerializer.Serialize(newManifest, BuildManifest.JsonOpts));
        File.WriteAllText(LauncherConfig.InstalledStatePath,
            JsonSerializer.Serialize(new InstalledState { BuildId = remote.RequiredBuildId }, StateJson));
        // chunks are only needed until the update is applied
        try { Directory.Delete(LauncherConfig.ChunkCacheDir, true); } catch { }
    }

    /// <summary>
    /// Seeks to the chunk's offset and reads exactly its length. If the file is shorter than the
    /// manifest says, ReadExactly throws EndOfStreamException, an IOException, which leads to the
    /// self-heal path.
    /// </summary>
    private static byte[] ReadOldChunk(Dictionary<string, FileStream> open, (string path, long off, int len) loc)
    {
        if (!open.TryGetValue(loc.path, out var fs))
        {
            fs = new FileStream(ResolveUnder(LauncherConfig.GameDir, loc.path),
                FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.RandomAccess);
            open[loc.path] = fs;
        }
        fs.Position = loc.off;
        var buf = new byte[loc.len];
        fs.ReadExactly(buf, 0, loc.len);
        return buf;
    }

    // Resolves a manifest-relative path and requires it to stay inside baseDir.
    private static string ResolveUnder(string baseDir, string relative)
    {
        // An empty base resolves against the current directory.
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        // The trailing separator makes the prefix test exact: a base of /g/ accepts /g/a.dat but
        // rejects /g2/a.dat and /g/../x.
        var fullBase = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Manifest path outside its folder: {relative}");
        return full;
    }

    /// <summary>
    /// Compares chunk hashes position by position; sizes are not compared, so an equal hash
    /// sequence counts as an unchanged file.
    /// </summary>
    private static bool ChunkListsEqual(FileEntry a, FileEntry b)
    {
        if (a.Chunks.Count != b.Chunks.Count) return false;
        for (int i = 0; i < a.Chunks.Count; i++) if (!string.Equals(a.Chunks[i].H, b.Chunks[i].H, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// This fetch has no retry or per-call timeout; malformed JSON throws JsonException, which the
    /// self-heal in UpdateAsync does not catch.
    /// </summary>
    private async Task<BuildManifest> FetchManifestAsync(string url, CancellationToken ct)
    {
        var json = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<BuildManifest>(json, BuildManifest.JsonOpts)
               ?? throw new InvalidDataException("Could not parse build manifest.");
    }

    // 8-way parallel chunk download with per-chunk retry; the (much larger)
    // base zip download stays sequential (FullInstallAsync -> DownloadToFileAsync).
    private async Task DownloadChunksAsync(string chunkBaseUrl, Dictionary<string, int> needed, Action<long, long> onProgress, CancellationToken ct)
    {
        // Progress counts expected chunk sizes from the manifest, not bytes received; for example,
        // chunks of 100 and 300 bytes report 100/400 and then 400/400, in whatever order they
        // finish.
        long total = needed.Values.Sum(v => (long)v);
        long done = 0;
        // Every chunk task is created at once, and at most eight pass this gate at a time.
        using var sem = new SemaphoreSlim(8);
        // If any chunk fails, WhenAll waits for the remaining tasks and then the await rethrows
        // the first failure, typically an HttpRequestException, which the self-heal does not
        // catch.
        await Task.WhenAll(needed.Select(async kv =>
        {
            await sem.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var hash = kv.Key;
                var dest = ResolveUnder(LauncherConfig.ChunkCacheDir, hash);
                // A chunk only gets its real name after a complete write (a torn
                // write can only leave the .part side temp), so an existing file
                // is reused and an interrupted run resumes against the cache.
                if (!File.Exists(dest))
                {
                    // Chunks are grouped on the server by the first two characters of their hash,
                    // e.g. hash abcd… is fetched from base/ab/abcd….
                    var url = $"{chunkBaseUrl.TrimEnd('/')}/{hash[..2]}/{hash}";
                    byte[] data = await DownloadChunkWithRetryAsync(url, hash, ct).ConfigureAwait(false);
                    var tmp = dest + ".part";
                    await File.WriteAllBytesAsync(tmp, data, ct).ConfigureAwait(false);
                    File.Move(tmp, dest, overwrite: true);
                }
                // Interlocked keeps the shared counter consistent across parallel tasks;
                // onProgress may therefore be called from several threads at once.
                Interlocked.Add(ref done, kv.Value);
                onProgress(Interlocked.Read(ref done), total);
            }
            finally { sem.Release(); }
        })).ConfigureAwait(false);
    }

    // 5 attempts, 0.5s/1s/1.5s/2s backoff, so a single transient CDN hiccup
    // doesn't terminate the whole update.
    private async Task<byte[]> DownloadChunkWithRetryAsync(string url, string hash, CancellationToken ct)
    {
        const int maxAttempts = 5;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // per-attempt timeout: without it, a stalled stream would hold the
            // attempt open indefinitely and the retries would never fire.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                var data = await _http.GetByteArrayAsync(url, attemptCts.Token).ConfigureAwait(false);
                // A chunk is named by its SHA-256: bytes that don't hash to it are a failed attempt,
                // never cached under that name.
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(data)), hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Chunk {hash} failed verification.");
                return data;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Every failure not caused by the caller's token, including a per-attempt timeout
                // or a hash mismatch, is retried; the last one is wrapped in HttpRequestException
                // with the original as its inner exception.
                if (attempt >= maxAttempts)
                    throw new HttpRequestException($"Chunk {hash} failed after {maxAttempts} attempts: {ex.Message}", ex);
                Program.Log($"[chunk] {hash[..8]} attempt {attempt}/{maxAttempts} failed: {ex.GetType().Name}: {ex.Message}");
                await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), ct).ConfigureAwait(false);
            }
        }
        throw new HttpRequestException($"Chunk {hash} failed after {maxAttempts} attempts"); // unreachable
    }

    // ----- file download helper -----

    private async Task DownloadToFileAsync(string url, string destPath, long expectedSize,
        Action<long, long> onProgress, CancellationToken ct)
    {
        // ResponseHeadersRead streams the body instead of buffering the whole zip in memory.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException before the destination file is created.
        resp.EnsureSuccessStatusCode();
        // The total stays 0 when neither length is known, so the reported fraction remains 0
        // throughout the download.
        var total = resp.Content.Headers.ContentLength ?? (expectedSize > 0 ? expectedSize : 0);

        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create truncates any zip left by an earlier run; the final true requests
        // asynchronous I/O.
        await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);

        var buffer = new byte[1 << 20];
        long readTotal = 0;
        int n;
        while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            readTotal += n;
            onProgress(readTotal, total);
        }
    }

    /// <summary>
    /// Hashes in 1 MiB reads so progress can be reported, and returns lowercase hex, which the
    /// caller compares case-insensitively.
    /// </summary>
    private static async Task<string> Sha256FileAsync(string path, Action<long, long> onProgress, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        using var sha = SHA256.Create();
        var total = stream.Length;
        var buffer = new byte[1 << 20];
        long done = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            sha.TransformBlock(buffer, 0, read, null, 0);
            done += read;
            onProgress(done, total);
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    // ----- zip extraction (full-replace, baseline only) -----

    private static readonly JsonSerializerOptions StateJson = new() { WriteIndented = true };

    private static void ExtractFullReplace(string zipPath, string gameDir, Action<long, long> onProgress, CancellationToken ct)
    {
        // Full-replace: delete the game folder and extract fresh.
        // This is the baseline path.
        if (Directory.Exists(gameDir)) Directory.Delete(gameDir, true);
        Directory.CreateDirectory(gameDir);

        using var archive = ZipFile.OpenRead(zipPath);
        // The trailing separator keeps a sibling folder that shares the leading name from passing
        // the prefix check.
        var fullBase = Path.GetFullPath(gameDir + Path.DirectorySeparatorChar);
        // Progress counts uncompressed entry lengths, directory entries included, so done reaches
        // total at the last entry.
        long total = archive.Entries.Sum(e => e.Length);
        long done = 0;
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            if (!string.IsNullOrEmpty(entry.Name)) // skip directory placeholders
            {
                var destPath = Path.GetFullPath(Path.Combine(gameDir, entry.FullName));
                // FullName uses '/' separators; Path.Combine normalizes. Guard against
                // zip-slip just in case a baseline zip ever has weird paths.
                if (!destPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Unsafe zip entry path: {entry.FullName}");
                var parent = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

                entry.ExtractToFile(destPath, overwrite: true);
            }
            done += entry.Length;
            onProgress(done, total);
        }
    }

    /// <summary>
    /// Starts the game with its own folder as the working directory and returns without waiting for
    /// it to exit.
    /// </summary>
    public void LaunchGame()
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = LauncherConfig.GameExePath,
            WorkingDirectory = Path.GetDirectoryName(LauncherConfig.GameExePath)!,
            UseShellExecute = true
        };
        Process.Start(startInfo);
    }
}
