using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValviRix;

/// <summary>Settings persisted to disk ("installRoot").</summary>
public sealed class LauncherSettings
{
    [JsonPropertyName("installRoot")]
    public string? InstallRoot { get; set; }
}

public static class LauncherConfig
{
    public const string GameExeName = "Greystone.exe";

    private const string AppFolderName = "Pelsatia";
    /// <summary>Earlier home folders, tried in order when Pelsatia\ doesn't exist yet.</summary>
    private static readonly string[] LegacyAppFolderNames = ["Vesperio", "UntitledActionRpg"];

    private static string? _installRoot;
    /// <summary>Folder name under LocalAppData that currently holds the launcher's files.</summary>
    private static string _homeFolderName = AppFolderName;
    /// <summary>
    /// Read on every access; this is not cached.
    /// </summary>
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Set by MigrateLegacyHome() to describe what it did, or why it couldn't finish.
    /// </summary>
    public static string? MigrationNote { get; private set; }

    /// <summary>Code-side default base URL (no trailing slash, no /version.json). Override: $VALVIRIX_BASEURL.</summary>
    public static string BaseUrl =>
        (Environment.GetEnvironmentVariable("VALVIRIX_BASEURL") ?? "https://play.game-host.example");

    /// <summary>Update-endpoint URL: <see cref="BaseUrl"/> + "/version.json".</summary>
    public static string VersionUrl => BaseUrl + "/version.json";

    /// <summary>The launcher's own home folder under %LOCALAPPDATA%.</summary>
    public static string LauncherHome => Path.Combine(LocalAppData, _homeFolderName);

    /// <summary>Path to the launcher settings file.</summary>
    public static string SettingsPath => Path.Combine(LauncherHome, "launcher-settings.json");

    /// <summary>Where a brand-new install lands unless the player picks another folder.</summary>
    public static string DefaultInstallRoot => Path.Combine(LocalAppData, _homeFolderName);

    /// <summary>
    /// Moves a pre-rename home folder (%LOCALAPPDATA%\Vesperio or \UntitledActionRpg) to
    /// %LOCALAPPDATA%\Pelsatia and retargets a saved install root that lived inside it.
    /// If the new folder already exists, only notes any leftover legacy folder. If the move
    /// fails, this run keeps using the old folder and the move is retried on the next start.
    /// </summary>
    public static void MigrateLegacyHome()
    {
        // Call before anything reads InstallRoot or LauncherHome, because _homeFolderName can
        // change here and _installRoot is cached on first read.
        try
        {
            string newHome = Path.Combine(LocalAppData, AppFolderName);
            // An existing new folder always wins; legacy folders are never merged into it. If
            // several are left over, the note names the last one found.
            if (Directory.Exists(newHome))
            {
                // Already migrated; just note any leftover legacy folder.
                foreach (string legacyName in LegacyAppFolderNames)
                {
                    string leftover = Path.Combine(LocalAppData, legacyName);
                    if (Directory.Exists(leftover))
                        MigrationNote = $"Unused legacy launcher folder still present: {leftover} (an old launcher exe was run after the rename; safe to delete).";
                }
                return;
            }
            foreach (string legacyName in LegacyAppFolderNames)
            {
                string legacyHome = Path.Combine(LocalAppData, legacyName);
                if (!Directory.Exists(legacyHome)) continue;
                try
                {
                    // Whole-folder rename; throws before anything is moved if the folder is in use.
                    Directory.Move(legacyHome, newHome);
                    // Runs only after a successful move. SettingsPath now resolves under the new
                    // folder because _homeFolderName is still the new name.
                    RebaseSavedInstallRoot(legacyHome, newHome);
                    MigrationNote = $"Moved launcher home {legacyHome} -> {newHome}.";
                }
                catch (Exception moveEx)
                {
                    // Continue this run in the old folder; the next run tries the move again.
                    _homeFolderName = legacyName;
                    MigrationNote = $"Could not move {legacyHome} -> {newHome} ({moveEx.GetType().Name}: {moveEx.Message}). Using the old folder for this run; will retry on the next start.";
                }
                // Only the first legacy folder that exists is handled; any later names are left
                // alone.
                return;
            }
        }
        catch (Exception ex)
        {
            // Leave the launcher on its current folder name.
            MigrationNote = $"Launcher home migration skipped ({ex.GetType().Name}: {ex.Message}).";
        }
    }

    /// <summary>
    /// If the saved InstallRoot pointed at or inside the old home folder, retargets it to the
    /// same place under the new home folder. Does nothing otherwise.
    /// </summary>
    private static void RebaseSavedInstallRoot(string oldHome, string newHome)
    {
        try
        {
            // Reads SettingsPath, which points at the new home by this point.
            if (!File.Exists(SettingsPath)) return;
            var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath));
            string? installRoot = settings?.InstallRoot;
            if (string.IsNullOrWhiteSpace(installRoot)) return;

            // Resolves relative paths and strips a trailing separator so both forms compare alike.
            string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
            string oldHomeNorm = Path.TrimEndingDirectorySeparator(oldHome);
            // Matches the folder itself or a path strictly under it; appending the separator stops
            // a sibling such as Vesperio2 from matching. Case is ignored.
            if (!normalized.Equals(oldHomeNorm, StringComparison.OrdinalIgnoreCase)
                && !normalized.StartsWith(oldHomeNorm + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return;

            // Keeps the tail after the old home, separator included: with old home
            // C:\Local\Vesperio, C:\Local\Vesperio\Games becomes <newHome>\Games, and an exact
            // match becomes newHome itself.
            settings!.InstallRoot = newHome + normalized[oldHomeNorm.Length..];
            // The serializer options match those used by SetInstallRoot.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* best-effort — the saved installRoot just stays as-is */ }
    }

    /// <summary>
    /// The player's saved install root, loaded on first access; falls back to
    /// <see cref="DefaultInstallRoot"/> when none is saved.
    /// </summary>
    public static string InstallRoot
    {
        get
        {
            // Cached after the first read, so later edits to the file are ignored until
            // SetInstallRoot or a restart.
            if (_installRoot != null) return _installRoot;
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath));
                    if (!string.IsNullOrWhiteSpace(settings?.InstallRoot))
                    {
                        // A blank or whitespace value counts as unset and falls back to the
                        // default.
                        return _installRoot = settings!.InstallRoot!;
                    }
                }
            }
            catch { /* malformed settings file — just fall through to the default folder */ }
            // The default is cached too, even when the settings file could not be read.
            return _installRoot = DefaultInstallRoot;
        }
    }

    /// <summary>Sets and persists the install root.</summary>
    public static void SetInstallRoot(string dir)
    {
        // The in-memory value takes effect even if writing the file fails.
        _installRoot = dir;
        try
        {
            Directory.CreateDirectory(LauncherHome);
            // Replaces the whole file, so only installRoot is kept.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new LauncherSettings { InstallRoot = dir }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// All of these follow InstallRoot, which is cached on first read.
    /// </summary>
    public static string GameDir => Path.Combine(InstallRoot, "game");
    public static string DownloadDir => Path.Combine(InstallRoot, "download");
    public static string InstalledStatePath => Path.Combine(InstallRoot, "installed.json");
    public static string InstalledManifestPath => Path.Combine(InstallRoot, "installed-manifest.json");

    /// <summary>Folder for cached chunks.</summary>
    public static string ChunkCacheDir => Path.Combine(InstallRoot, "delta-cache");

    /// <summary>Full path to the installed game exe.</summary>
    public static string GameExePath => Path.Combine(GameDir, "Greystone", "Binaries", "Win64", GameExeName);
}
