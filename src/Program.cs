/*
 * Entry point for the launcher: it sets up crash logging, starts the Avalonia desktop app and
 * writes a timestamped diagnostic log in the launcher home. The legacy-home migration runs first,
 * and its note is logged once logging is wired up. Log swallows its own failures, so every logging
 * path here is best effort.
 */
using System;
using System.IO;
using Avalonia;

namespace ValviRix;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before the handlers and the first Log call, so the note it leaves in MigrationNote
        // is only read and logged afterwards.
        LauncherConfig.MigrateLegacyHome();

        // Make failures visible in launcher.log instead of exiting silently.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogCrash("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogCrash("UnobservedTaskException", e.Exception);
            // Marking the exception observed keeps the runtime from treating it as unhandled once
            // it has been logged.
            e.SetObserved();
        };

        try
        {
            Log("launcher starting");
            var migrationNote = LauncherConfig.MigrationNote;
            if (migrationNote != null)
            {
                Log(migrationNote);
            }

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
            Log("launcher exited normally");
        }
        catch (Exception ex)
        {
            LogCrash("Main", ex);
            // Rethrows after logging so the process still fails as it would without this handler.
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

    /// <summary>
    /// Diagnostic log file in the launcher home directory.
    /// </summary>
    private static string LogPath
    {
        // The directory is created on every access, so the first append succeeds even when the
        // launcher home does not exist yet.
        get
        {
            var dir = LauncherConfig.LauncherHome;
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "launcher.log");
        }
    }

    public static void Log(string message)
    {
        try
        {
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never take the launcher down.
        }
    }

    /// <summary>
    /// Goes through Log, so a crash entry is silently dropped if the file cannot be written.
    /// </summary>
    public static void LogCrash(string where, Exception ex) => Log($"CRASH ({where}): {ex}");
}
