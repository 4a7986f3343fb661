/*
 * The tests drive the launcher end to end against the stub update server. Each test takes a fresh
 * home and site from TestSupport and publishes builds with the stub. It then either calls
 * UpdateService through Update or opens a headless MainWindow and watches its action button and
 * status text. XDG_DATA_HOME, VALVIRIX_BASEURL and LauncherConfig are process-wide, so a test sets
 * them before it creates the window or updater. Build 1 is published with a baseline zip and build
 * 2 without one, so reaching build 2 from an install takes a delta.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using DeltaCommon;
using Xunit;
using static ValviRix.Tests.TestSupport;

namespace ValviRix.Tests;

/// <summary>One test a launcher job, through the launcher's own classes as the program joins them.</summary>
public class JobTests
{
    /// <summary>
    /// The button caption is read as the window's state: RETRY, DOWNLOAD, UPDATE or PLAY.
    /// </summary>
    private static string Action(Window w) => (string)w.FindControl<Button>("ActionButton")!.Content!;
    private static string Status(Window w) => w.FindControl<TextBlock>("StatusText")!.Text!;
    /// <summary>
    /// Raises the routed Click event straight on the button, with no pointer input.
    /// </summary>
    private static void Click(Window w) => w.FindControl<Button>("ActionButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// On timeout the failure message shows the caption and status together, such as "RETRY: ...".
    /// </summary>
    private static async Task ExpectAction(Window w, string action) =>
        await Until(() => Action(w) == action, () => $"{Action(w)}: {Status(w)}");

    /// <summary>
    /// The caption is only checked while Until pumps the UI thread, so work the window queued on
    /// opening has run by the time the wanted action shows.
    /// </summary>
    private static async Task<MainWindow> Open(string action)
    {
        var window = new MainWindow();
        window.Show();
        await ExpectAction(window, action);
        return window;
    }

    /// <summary>
    /// Leaves build 1 installed, with version.json now requiring build 2, which has no baseline;
    /// build 2's folder is returned for tree comparison.
    /// </summary>
    private static async Task<(Site, UpdateService, string)> InstallBuild1ThenPublishBuild2()
    {
        NewHome();
        var site = NewSite();
        Publish(site, "1", MakeBuild(1), baseline: true);
        var updater = new UpdateService();
        await Update(updater);
        var build2 = MakeBuild(2);
        Publish(site, "2", build2);
        return (site, updater, build2);
    }

    [Fact]
    public void StartMovesALegacyHomeToPelsatiaAndRebasesTheSavedInstallRoot()
    {
        var data = Temp();
        // A legacy Vesperio home under XDG_DATA_HOME, with settings whose install root lies inside
        // it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var legacy = Path.Combine(data, "Vesperio");
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "launcher-settings.json"),
            JsonSerializer.Serialize(new LauncherSettings { InstallRoot = Path.Combine(legacy, "Games") }));

        LauncherConfig.MigrateLegacyHome();
        // Logging after the move checks that the log is written in the Pelsatia folder.
        Program.Log("launcher starting");

        var home = Path.Combine(data, "Pelsatia");
        Assert.False(Directory.Exists(legacy));
        // The saved root is rebased: Vesperio/Games becomes Pelsatia/Games.
        Assert.Equal(Path.Combine(home, "Games"),
            JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Path.Combine(home, "launcher-settings.json")))!.InstallRoot);
        Assert.Contains("launcher starting", File.ReadAllText(Path.Combine(home, "launcher.log")));

        // With Pelsatia there, a legacy folder run into later is left alone and only noted.
        Directory.CreateDirectory(legacy);
        // A second run must not move a folder onto the existing Pelsatia home.
        LauncherConfig.MigrateLegacyHome();
        Assert.True(Directory.Exists(legacy));
        Assert.StartsWith("Unused legacy launcher folder still present", LauncherConfig.MigrationNote);
    }

    [AvaloniaFact]
    public async Task CheckOnOpenOffersRetryThenDownloadUpdateAndOfflinePlay()
    {
        NewHome();
        var site = NewSite();
        Publish(site, "1", MakeBuild(1), baseline: true);

        // A port nothing listens on makes the check on open fail, so RETRY is offered; the real
        // site is set back before the click so the retry reaches it.
        Environment.SetEnvironmentVariable("VALVIRIX_BASEURL", $"http://127.0.0.1:{FreePort()}");
        var window = await Open("RETRY");
        Environment.SetEnvironmentVariable("VALVIRIX_BASEURL", site.Url);
        Click(window);
        await ExpectAction(window, "DOWNLOAD");
        Assert.StartsWith("Ready to install — ", Status(window));

        // Build 1 is installed outside the window, so once build 2 is published a new window
        // offers UPDATE.
        await Update(new UpdateService());
        Publish(site, "2", MakeBuild(2));
        await Open("UPDATE");

        // With the server unreachable and a game installed, PLAY is still offered.
        Environment.SetEnvironmentVariable("VALVIRIX_BASEURL", $"http://127.0.0.1:{FreePort()}");
        Assert.Contains("play offline", Status(await Open("PLAY")));
    }

    [AvaloniaFact]
    public async Task DownloadInstallsTheBaselineThenTheDeltaToTheRequiredBuild()
    {
        NewHome();
        var site = NewSite();
        Publish(site, "1", MakeBuild(1), baseline: true);
        var build2 = MakeBuild(2);
        Publish(site, "2", build2);
        var window = await Open("DOWNLOAD");
        var status = window.FindControl<TextBlock>("StatusText")!;
        var lines = new List<string>();
        // Statuses pass quickly, so every text change is recorded; the final text alone would show
        // none of the phases.
        status.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) lines.Add(status.Text!); };

        Click(window);
        await ExpectAction(window, "PLAY");

        AssertSameTree(build2, LauncherConfig.GameDir);
        Assert.EndsWith("Game build: 2", window.FindControl<TextBlock>("VersionText")!.Text);
        // Only that each phase appeared is checked, not their order.
        foreach (var line in new[] { "⬇ Initial download…", "Verifying…", "Installing…", "⬇ Downloading update…" })
            Assert.Contains(lines, l => l.StartsWith(line));
    }

    [Fact]
    public async Task UpdateFetchesOnlyMissingChunksAndDeletesRemovedFiles()
    {
        var (site, updater, build2) = await InstallBuild1ThenPublishBuild2();
        // These helpers read a published manifest and map a chunk hash to its served file under
        // chunks/<first two hex characters>/<hash>, as the stub stores them.
        BuildManifest Manifest(string id) => JsonSerializer.Deserialize<BuildManifest>(File.ReadAllText(Path.Combine(site.Dir, "manifests", id + ".json")), BuildManifest.JsonOpts)!;
        string Served(string hash) => Path.Combine(site.Dir, "chunks", hash[..2], hash);
        // Chunks the install already holds are taken off the server: asking for one fails the update.
        foreach (var chunk in Manifest("1").Files.SelectMany(f => f.Chunks))
            File.Delete(Served(chunk.H));
        // The server sends Big.bin's new chunk corrupted: that update fails, and once the server sends
        // it right, the next one goes through instead of reusing the bad bytes.
        var changed = Served(Manifest("2").Files.Single(f => f.Path.EndsWith("Big.bin")).Chunks[1].H);
        var good = File.ReadAllBytes(changed);
        // Zeroed bytes of the same length keep the size right, so only the content differs from
        // the chunk's hash.
        File.WriteAllBytes(changed, new byte[good.Length]);
        await Assert.ThrowsAsync<HttpRequestException>(() => Update(updater));
        File.WriteAllBytes(changed, good);

        // A single Delta shows the retry needed no reinstall.
        Assert.Equal([UpdateKind.Delta], await Update(updater));

        AssertSameTree(build2, LauncherConfig.GameDir);
        Assert.Equal("2", updater.GetInstalledBuildId());
    }

    [Fact]
    public async Task UpdateThatFailsVerificationReinstallsTheBaselineThenAppliesTheDelta()
    {
        var (_, updater, build2) = await InstallBuild1ThenPublishBuild2();
        // Big.bin's first chunk is reused by build 2, so its rebuilt copy fails verification.
        using (var big = File.OpenWrite(Path.Combine(LauncherConfig.GameDir, "Greystone", "Content", "Big.bin")))
            big.WriteByte(0);

        // The first delta fails verification, the baseline is reinstalled, and the delta is
        // applied again.
        Assert.Equal([UpdateKind.Delta, UpdateKind.SelfHealReinstall, UpdateKind.Delta], await Update(updater));

        AssertSameTree(build2, LauncherConfig.GameDir);
    }

    [Fact]
    public async Task UpdateRefusesABaselineZipWithTheWrongHashAndAManifestPathOutsideGame()
    {
        NewHome();
        var site = NewSite();
        Publish(site, "1", MakeBuild(1), baseline: true);
        var updater = new UpdateService();
        var zip = Path.Combine(site.Dir, "baselines", "1.zip");
        var published = File.ReadAllBytes(zip);
        // The appended text changes the zip's hash, and the refused zip leaves no game folder
        // behind.
        File.AppendAllText(zip, "tampered");

        await Assert.ThrowsAsync<InvalidDataException>(() => Update(updater));
        Assert.False(Directory.Exists(LauncherConfig.GameDir));

        // With the zip restored the baseline installs, so only the rewritten manifest path can
        // stop the update to build 2.
        File.WriteAllBytes(zip, published);
        Publish(site, "2", MakeBuild(2));
        var manifest2 = Path.Combine(site.Dir, "manifests", "2.json");
        File.WriteAllText(manifest2, File.ReadAllText(manifest2).Replace("Greystone/Content/Patch.txt", "../Patch.txt"));

        await Assert.ThrowsAsync<InvalidDataException>(() => Update(updater));
        Assert.False(File.Exists(Path.Combine(LauncherConfig.InstallRoot, "Patch.txt")));
        // Build 1 staying recorded shows the delta stopped before the new build id was saved.
        Assert.Equal("1", updater.GetInstalledBuildId());
    }

    [AvaloniaFact]
    public async Task PlayStartsTheInstalledGameAndClosesTheLauncher()
    {
        NewHome();
        Publish(NewSite(), "1", MakeBuild(1), baseline: true);
        await Update(new UpdateService());
        var window = await Open("PLAY");
        // Set by the Closed handler; Until waits on it because the close comes from queued UI
        // work.
        bool closed = false;
        window.Closed += (_, _) => closed = true;

        Click(window);

        await Until(() => closed);
        // launched.txt beside the game exe is taken as the sign that the game was started.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(LauncherConfig.GameExePath)!, "launched.txt")));
    }

    [AvaloniaFact]
    public async Task ChosenInstallFolderIsSavedAndCheckedThere()
    {
        NewHome();
        Publish(NewSite(), "1", MakeBuild(1), baseline: true);
        await Update(new UpdateService());
        // The second NewHome gives fresh settings, so the only way the window can find the install
        // is through the root saved below.
        var chosen = LauncherConfig.InstallRoot;
        NewHome();

        // What Browse does once the player has picked a folder.
        LauncherConfig.SetInstallRoot(chosen);

        Assert.Equal(chosen, JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(LauncherConfig.SettingsPath))!.InstallRoot);
        var window = await Open("PLAY");
        Assert.EndsWith(chosen, window.FindControl<TextBlock>("InstallPathText")!.Text);
    }

    [Fact]
    public void ProgressFractionIsZeroWithoutATotalAndClampedToOne()
    {
        // A zero total gives 0 instead of dividing; 150 of 100 clamps to 1; 25 of 100 gives 0.25.
        Assert.Equal(0, ProgressReport.Of(Phase.Download, 5, 0).Fraction);
        Assert.Equal(1, ProgressReport.Of(Phase.Download, 150, 100).Fraction);
        Assert.Equal(0.25, ProgressReport.Of(Phase.Download, 25, 100).Fraction);
    }
}
