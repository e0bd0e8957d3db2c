using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace SelteVik;

/// <summary>
/// Requests a finer system timer resolution through the undocumented ntdll
/// <c>NtSetTimerResolution</c>. The request belongs to this process only and
/// is released again as soon as it exits.
/// </summary>
internal static class TimerResolution
{
    [DllImport("ntdll.dll")]
    // Value in 100 ns units.
    private static extern int NtSetTimerResolution(uint desired, [MarshalAs(UnmanagedType.U1)] bool set, out uint current);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint coarsest, out uint finest, out uint current);

    /// <summary>Is this process currently holding the request?</summary>
    public static bool Held { get; private set; }

    /// <summary>(coarsest, finest, current) resolution in milliseconds.</summary>
    public static (double MinMs, double MaxMs, double CurrentMs) Query()
    {
        NtQueryTimerResolution(out uint coarsest, out uint finest, out uint current);
        // The API reports 100 ns units, so 10000 units are 1 ms; for example 156250 gives 15.625
        // ms.
        return (coarsest / 10000.0, finest / 10000.0, current / 10000.0);
    }

    /// <summary>Request the finest resolution (<paramref name="on"/> true) or release the request.</summary>
    public static void Request(bool on)
    {
        // Repeating the current state does nothing, which keeps set and release calls paired.
        if (on == Held) return;
        NtQueryTimerResolution(out _, out uint finest, out uint _);
        // The request is clamped to no finer than 5000 units (0.5 ms), even where the system
        // reports a finer one.
        NtSetTimerResolution(Math.Max(finest, 5_000), on, out _); // max. 0.5 ms
        Held = on;
    }

    /// <summary>
    /// Average and worst duration of Thread.Sleep(1) in milliseconds - the practical
    /// indicator of timer resolution.
    /// </summary>
    public static (double AverageMs, double MaxMs) MeasureSleep(int samples = 100)
    {
        var sw = new Stopwatch();
        double total = 0, max = 0;
        for (int i = 0; i < samples; i++)
        {
            sw.Restart();
            Thread.Sleep(1);
            // Each sample includes the overshoot beyond 1 ms, so a coarse timer shows as values
            // near its period.
            double elapsed = sw.Elapsed.TotalMilliseconds;
            total += elapsed;
            max = Math.Max(max, elapsed);
        }
        return (total / samples, max);
    }
}
