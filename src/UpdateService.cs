using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValviRix;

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
}

public readonly record struct ProgressReport(Phase Phase, double Fraction, long Done, long Total)
{
    /// <summary>
    /// Fraction is zero when total is zero or negative, and clamped to 0..1, e.g. 150 of 100 gives
    /// 1.
    /// </summary>
    public static ProgressReport Of(Phase phase, long done, long total) =>
        new(phase,
            total > 0 ? Math.Clamp((double)done / total, 0, 1) : 0,
            done,
            total);
}
