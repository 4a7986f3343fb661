using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ValviRix.Tests.TestSupport))]
// LauncherConfig and the environment are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValviRix.Tests;

/// <summary>A published site on the stub update server: its folder and the base URL it is served at.</summary>
public sealed record Site(string Dir, string Url);

/// <summary>
/// Runs the stub update server (stubs/UpdateServer) once for all tests on a free 127.0.0.1 port,
/// serving a temporary folder that holds one site per test; gives each test its own launcher home
/// and install root; and makes the builds the tests publish.
/// </summary>
public static class TestSupport
{
    public const int ChunkSize = 64 * 1024;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static string Metadata(string key) =>
        typeof(TestSupport).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    private static readonly string ServedRoot = Temp();
    private static readonly Lazy<int> Port = new(StartServer);

    public static string Temp() => Directory.CreateTempSubdirectory("valvirix-test-").FullName;

    /// <summary>A 127.0.0.1 port that nothing listens on.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static int StartServer()
    {
        int port = FreePort();
        var server = Process.Start(StubInfo("serve", ServedRoot, port.ToString()))!;
        // Its request log is read and dropped, so a full pipe never holds the server up.
        server.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        using var http = new HttpClient();
        for (int i = 0; ; i++)
        {
            try { http.GetAsync($"http://127.0.0.1:{port}/").Wait(); return port; }
            catch when (i < 100) { Thread.Sleep(100); }
        }
    }

    private static ProcessStartInfo StubInfo(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Metadata("UpdateServerDll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        return info;
    }

    /// <summary>A new, empty site; VALVIRIX_BASEURL points the launcher at it.</summary>
    public static Site NewSite()
    {
        var name = Path.GetFileName(Temp());
        var site = new Site(Path.Combine(ServedRoot, name), $"http://127.0.0.1:{Port.Value}/{name}");
        Environment.SetEnvironmentVariable("VALVIRIX_BASEURL", site.Url);
        return site;
    }

    public static void Publish(Site site, string buildId, string buildDir, bool baseline = false)
    {
        var args = new List<string> { "publish", site.Dir, site.Url, buildId, buildDir };
        if (baseline) args.Add("--baseline");
        using var p = Process.Start(StubInfo([.. args]))!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>A fresh launcher home (XDG_DATA_HOME) with the install root inside it.</summary>
    public static string NewHome()
    {
        var data = Temp();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        LauncherConfig.SetInstallRoot(Path.Combine(data, "Games"));
        return data;
    }

    /// <summary>
    /// Build 1 is the stand-in game plus a three-chunk Big.bin; build 2 changes Big.bin's middle
    /// chunk, drops Intro.txt and adds Patch.txt.
    /// </summary>
    public static string MakeBuild(int n)
    {
        var dir = Temp();
        var game = Metadata("StubGameDir");
        foreach (var file in Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(dir, Path.GetRelativePath(game, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest);
        }
        var big = new byte[3 * ChunkSize];
        for (int i = 0; i < big.Length; i++) big[i] = (byte)(i / ChunkSize + 1);
        var content = Path.Combine(dir, "Greystone", "Content");
        if (n >= 2)
        {
            big.AsSpan(ChunkSize, ChunkSize).Fill(0xEE);
            File.Delete(Path.Combine(content, "Intro.txt"));
            File.WriteAllText(Path.Combine(content, "Patch.txt"), "new in build 2");
        }
        File.WriteAllBytes(Path.Combine(content, "Big.bin"), big);
        return dir;
    }

    /// <summary>Installs what the site's version.json requires, as the launcher's UPDATE click does.</summary>
    public static async Task<List<UpdateKind>> Update(UpdateService updater)
    {
        var kinds = new List<UpdateKind>();
        var remote = await updater.FetchRemoteVersionAsync(CancellationToken.None);
        await updater.UpdateAsync(remote!, _ => { }, kinds.Add, CancellationToken.None);
        return kinds;
    }

    public static void AssertSameTree(string expected, string actual)
    {
        string[] Files(string root) => Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f)).Order(StringComparer.Ordinal).ToArray();
        Assert.Equal(Files(expected), Files(actual));
        foreach (var f in Files(expected))
            Assert.Equal(File.ReadAllBytes(Path.Combine(expected, f)), File.ReadAllBytes(Path.Combine(actual, f)));
    }

    /// <summary>Runs the UI thread's queued work until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, Func<string>? state = null)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out; " + state?.Invoke());
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
