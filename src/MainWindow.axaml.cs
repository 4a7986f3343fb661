using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace ValviRix;

/// <summary>
/// The launcher UI. Deliberately small: one progress readout, one contextual
/// action button that flips between Check → Download → Update → Play.
/// </summary>
public partial class MainWindow : Window
{
    private enum LauncherState
    {
        Checking,     // first run of the check loop — fetching the manifest
        Download,     // nothing installed — classic Download button
        Update,       // installed but behind — Update button
        Play,         // installed and current (or offline fallback) — Play button
        Working,      // downloading/extracting
        Unavailable,  // check failed and nothing installed — Retry
    }

    private readonly UpdateService _updater = new();
    private readonly CancellationTokenSource _cts = new();

    private LauncherState _state = LauncherState.Checking;
    private VersionInfo? _remote;

    // Classifies the in-flight update so the download status line can name an
    // initial install or a repair download instead of a plain update.
    private UpdateKind _updateKind = UpdateKind.Delta;

    // ---- speed meter -------------------------------------------------------
    // Derived from the cumulative report stream (done bytes + monotonic clock).
    // Reset when the phase changes so the download and extract bars don't share
    // a sample window.
    private Phase? _meterPhase;
    private long _meterBytes;
    private long _meterTicks;
    private double _meterBps;

    public MainWindow()
    {
        InitializeComponent();

        // The check starts only once the window is open, so posted UI updates have live controls
        // to land on.
        Opened += async (_, _) => await RunFlowAsync();
        // Cancelling here lets an in-flight check or update end through its
        // OperationCanceledException handler. Those handlers leave the UI as it is.
        Closing += (_, _) => _cts.Cancel();
    }

    // ---- flow --------------------------------------------------------------

    private async Task RunFlowAsync()
    {
        UpdateInstallPathDisplay();
        UpdateVersionFooter();
        await CheckAndSetStateAsync();
    }

    /// <summary>
    /// Fetches the manifest and sets Play/Download/Update accordingly. Fails
    /// soft: network trouble should still let people play the build they have.
    /// </summary>
    private async Task CheckAndSetStateAsync()
    {
        try
        {
            SetState(LauncherState.Checking, "Checking for the latest build…", false);

            _remote = await _updater.FetchRemoteVersionAsync(_cts.Token);

            // A null manifest is the unreachable case. Exceptions from the fetch are handled in
            // the catch below instead.
            if (_remote is null)
            {
                // Server unreachable. If someone has a previous install, let
                // them play offline; otherwise the only option is to retry.
                if (_updater.HasPlayableInstall())
                    SetState(LauncherState.Play,
                        "Couldn’t reach the server — you can still play offline.", true);
                else
                    SetState(LauncherState.Unavailable,
                        "Can’t reach the update server. Check your connection, then click Retry.", true);
            }
            else if (_updater.IsUpToDate(_remote))
            {
                SetState(LauncherState.Play, "✔ Up to date — ready to play.", true);
            }
            else if (_updater.HasPlayableInstall())
            {
                // The whole point of this packaging: pushing a new release makes
                // every existing install one click away from current.
                SetState(LauncherState.Update, "An update is available.", true);
            }
            else
            {
                // A missing baseline or a zero size drops the size from the message rather than
                // showing "0 B".
                var size = _remote.Baseline?.ZipSize ?? 0;
                SetState(LauncherState.Download, size > 0
                    ? $"Ready to install — {FormatBytes(size)} download."
                    : "Ready to install.", true);
            }
            UpdateVersionFooter();
        }
        catch (OperationCanceledException)
        {
            // Window closing mid-check.
        }
        catch (Exception ex)
        {
            // The full exception goes to the log. Only its message reaches the status line.
            Program.Log($"Check failed: {ex}");
            SetState(LauncherState.Unavailable,
                "Couldn’t check for updates: " + ex.Message + "\nClick Retry.", true);
        }
    }

    private async void OnActionClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Checking and Working have no case, so clicks in those states do nothing. The button is
        // also disabled in both.
        switch (_state)
        {
            case LauncherState.Play:
                Play();
                break;

            case LauncherState.Download:
            case LauncherState.Update:
                await DoUpdateAsync();
                break;

            case LauncherState.Unavailable:
                // Retry just re-runs the check; no network call happens until
                // the user clicks again, so a persistent outage can't spin.
                await CheckAndSetStateAsync();
                break;
        }
    }

    private async Task DoUpdateAsync()
    {
        // A click with no manifest does nothing. Download and Update are only set after a
        // successful fetch, so this should not happen.
        if (_remote is null) return;

        try
        {
            SetState(LauncherState.Working, "Starting…", false);
            ShowProgress();

            await _updater.UpdateAsync(_remote, OnProgress, OnKind, _cts.Token);

            HideProgress();
            UpdateVersionFooter();
            // ✔ parity with the "Up to date" state reads as a satisfying finish.
            SetState(LauncherState.Play, "✔ Up to date — ready to play.", true);
        }
        catch (OperationCanceledException)
        {
            // Window closing mid-install.
        }
        catch (Exception ex)
        {
            Program.Log($"Update failed: {ex}");
            HideProgress();

            // If a previous install still exists, offer Play so the player isn't
            // locked out by a bad network. Otherwise show the error and let them
            // retry from a restored Download state.
            if (_updater.HasPlayableInstall())
                SetState(LauncherState.Play,
                    "Update failed: " + ex.Message + "\nClick to try again.", true);
            else
                SetState(LauncherState.Download,
                    "Update failed: " + ex.Message + "\nClick to try again.", true);
        }
    }

    private async void Play()
    {
        try
        {
            // If launching throws, the launcher stays open in Play and shows the error.
            _updater.LaunchGame();
            // Launcher's job is done; get out of the way so it isn't sitting
            // behind the game, and so nobody doubles up on updates running.
            await Task.Delay(800);
            Close();
        }
        catch (Exception ex)
        {
            SetState(LauncherState.Play, "Couldn’t start the game: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Folder picker for changing the install location — so the launcher can
    /// move or share an existing Pelsatia copy instead of re-downloading. Only
    /// allowed while the launcher is idle (mid-download nothing may move).
    /// </summary>
    private async void OnBrowseClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_state == LauncherState.Working) return;
        // With no top level there is no storage provider, so the picker can't be shown.
        if (TopLevel.GetTopLevel(this) is not { } top) return;

        var opts = new FolderPickerOpenOptions
        {
            Title = "Choose where to install the game",
            AllowMultiple = false,
        };
        var picked = await top.StorageProvider.OpenFolderPickerAsync(opts);
        // An empty result means the picker was cancelled, and the current location is kept.
        if (picked.Count == 0) return;

        var chosen = picked[0].Path.LocalPath;
        if (string.IsNullOrWhiteSpace(chosen))
            return;

        // The root is changed before the display and footer refresh, so both read the new
        // location.
        LauncherConfig.SetInstallRoot(chosen);
        Program.Log($"Install location set to: {chosen}");

        UpdateInstallPathDisplay();
        UpdateVersionFooter();
        // Re-check state against the new location: if an install already lives
        // there, the player gets Play, or Update when it's behind, instead of
        // being pushed toward a needless redownload.
        await CheckAndSetStateAsync();
    }

    // ---- progress display (called from a worker thread) --------------------

    private void OnProgress(ProgressReport p)
    {
        // Capture the stage label while the kind is current; closures read live
        // fields, but the phase prefix should describe the operation at handover.
        var kind = _updateKind;

        // Sample the meter on the worker thread (the stopwatch is cheap and
        // thread-agnostic); only the resulting rate is marshalled to the UI.
        double? rate = SampleRate(p);

        // Everything computed above is copied into locals before the post. The posted closure
        // therefore renders this report, not whatever the fields hold when the UI thread runs it.
        Dispatcher.UIThread.Post(() =>
        {
            Progress.Value = p.Fraction;
            // Example: a fraction of 0.426 shows as 43%.
            var pct = (int)Math.Round(p.Fraction * 100.0);

            // The prefix names what the download is *for*: a fresh install, a
            // repair, or a regular update.
            var prefix = kind == UpdateKind.InitialInstall ? "⬇ Initial download…"
                       : kind == UpdateKind.SelfHealReinstall ? "⬇ Re-downloading…"
                       : "⬇ Downloading update…";
            // An unrecognised phase keeps the current status text, so only the bar and the detail
            // line change.
            StatusText.Text = p.Phase switch
            {
                Phase.Download => $"{prefix}  {pct}%",
                Phase.Verify => $"Verifying…  {pct}%",
                Phase.Extract => $"Installing…  {pct}%",
                _ => StatusText.Text
            };

            // Without a known total, show just the done count.
            var detail = p.Total > 0 ? FormatBytes(p.Done) + " / " + FormatBytes(p.Total) : FormatBytes(p.Done);

            // Speed only makes sense while downloading real bytes.
            if (p.Phase == Phase.Download && rate is { } bps && bps > 0)
            {
                detail += "   ·   " + FormatBytes((long)bps) + "/s";
            }

            DetailText.Text = detail;
            DetailText.IsVisible = true;
        });
    }

    /// <summary>
    /// Turns the cumulative done-byte stream into an average byte rate,
    /// re-anchored at most every 0.5 s rather than on every report, so the
    /// readout holds still.
    /// </summary>
    private double? SampleRate(ProgressReport p)
    {
        var now = Stopwatch.GetTimestamp();

        // A new phase, or the first report after ShowProgress nulls the phase, re-anchors the
        // window. No rate is returned yet, since a single point gives no slope.
        if (_meterPhase != p.Phase)
        {
            _meterPhase = p.Phase;
            _meterBytes = p.Done;
            _meterTicks = now;
            _meterBps = 0;
            return null;
        }

        // Seconds since the last anchor. Stopwatch ticks are converted with Frequency, so the
        // result doesn't depend on the platform's tick resolution.
        var elapsed = (now - _meterTicks) / (double)Stopwatch.Frequency;
        if (elapsed < 0.5)
        {
            // Too soon to re-anchor; if we already have an estimate, hold the
            // last one on screen so the readout doesn't flicker between ticks.
            return _meterBps > 0 ? _meterBps : null;
        }

        var delta = p.Done - _meterBytes;
        _meterBytes = p.Done;
        _meterTicks = now;

        // Done stopped moving, or went backwards at a counter reset inside the same phase. The
        // anchor has already moved to the current point, so the next window measures from here.
        // Meanwhile the last estimate stays on screen.
        if (delta <= 0)
            return _meterBps > 0 ? _meterBps : null;

        var bps = delta / elapsed;
        // Light smoothing so a burst doesn't make the speed jump.
        _meterBps = _meterBps > 0 ? _meterBps * 0.7 + bps * 0.3 : bps;
        return _meterBps;
    }

    /// <summary>
    /// Called once with which path this update is taking — before the first
    /// progress report — so the status line can name a fresh install or a
    /// repair, not just a regular update.
    /// </summary>
    private void OnKind(UpdateKind kind)
    {
        _updateKind = kind;
        // Only the repair path updates the status right away. The other kinds wait for the first
        // download report to set the text.
        if (kind == UpdateKind.SelfHealReinstall)
            SetStatus("⬇ Re-downloading…");
    }

    private void SetState(LauncherState state, string status, bool buttonEnabled)
    {
        // The field is written on the calling thread, before the UI post. OnActionClicked and
        // OnBrowseClicked read it directly, so clicks see the new state at once, even while the
        // labels still lag.
        _state = state;

        Dispatcher.UIThread.Post(() =>
        {
            StatusText.Text = status;
            // The bar is shown only in Working. Leaving Working by any route, including the error
            // paths, hides it.
            Progress.IsVisible = state == LauncherState.Working;

            // Unavailable is its own button state so the wording is unambiguous:
            // the action there is retrying the check, not starting an install.
            ActionButton.Content = state switch
            {
                LauncherState.Download => "DOWNLOAD",
                LauncherState.Update => "UPDATE",
                LauncherState.Play => "PLAY",
                LauncherState.Unavailable => "RETRY",
                LauncherState.Working => "WORKING…",
                _ => "…",
            };
            ActionButton.IsEnabled = buttonEnabled;
            // Browse stays off only while Working. That matches the early return in
            // OnBrowseClicked.
            BrowseButton.IsEnabled = state != LauncherState.Working;

            // No detail line outside an active update — idle state is just
            // status text and the button.
            if (state != LauncherState.Working)
                DetailText.IsVisible = false;
        });
    }

    // Thin helpers over Dispatcher so worker threads never touch controls directly.
    private void SetStatus(string text)
        => Dispatcher.UIThread.Post(() => StatusText.Text = text);

    private void ShowProgress()
    {
        // This is cleared on the calling thread before any report arrives. The next OnProgress
        // then always starts a fresh window, even when the first phase matches the previous run's
        // last phase.
        _meterPhase = null;  // fresh sample window for the download bar
        Dispatcher.UIThread.Post(() =>
        {
            Progress.IsVisible = true;
            Progress.Value = 0;
            DetailText.Text = "";
            DetailText.IsVisible = false;
        });
    }

    private void HideProgress()
        => Dispatcher.UIThread.Post(() =>
        {
            Progress.IsVisible = false;
            DetailText.IsVisible = false;
        });

    private void UpdateInstallPathDisplay()
        => Dispatcher.UIThread.Post(() =>
        {
            InstallPathText.Text = "Install folder:  " + LauncherConfig.InstallRoot;
            ToolTip.SetTip(InstallPathText, LauncherConfig.InstallRoot);
        });

    /// <summary>
    /// Launcher's own version as a 3-part string (e.g. "1.6.2"), from the
    /// assembly version.
    /// </summary>
    private static string LauncherVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}"
            : "?";

    /// <summary>
    /// Updates the bottom footer with the launcher version and the installed game's
    /// build ID, so a player can quote exact versions in a bug report.
    /// </summary>
    private void UpdateVersionFooter()
    {
        // The build id is read on the calling thread. Only the resulting string is posted.
        var build = _updater.GetInstalledBuildId() ?? "not installed";
        Dispatcher.UIThread.Post(() =>
            VersionText.Text = $"Launcher {LauncherVersion}   ·   Game build: {build}");
    }

    /// <summary>
    /// Binary units: 1,572,864 bytes gives "1.5 MB", and values under 1024 print as plain bytes.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.00} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.0} MB",
        >= 1L << 10 => $"{bytes / (double)(1L << 10):0} KB",
        _ => $"{bytes} B",
    };
}
