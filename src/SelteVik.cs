/*
 * Samples running processes for memory use and CPU share, builds a 5x5 color matrix from filter
 * settings, and drives a Windows Magnification lens that redraws the foreground game's client area
 * through that matrix. GameFilterOverlay.Start initializes magnification, creates a layered
 * click-through host popup with a Magnifier child, then applies the matrix. Render is then called
 * repeatedly to follow the target's bounds and refresh the capture source, and Dispose destroys
 * the windows and uninitializes magnification. ProcessWatch keeps per-process CPU times between
 * calls, so CPU share comes from the difference between two successive Top calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.VisualBasic;

namespace SelteVik;

// CPU percentages are normalized across all logical cores.
internal sealed class ProcessWatch
{
    /// <summary>
    /// Process id to total processor time from the last sample; it is replaced wholesale on each
    /// call, so exited processes drop out.
    /// </summary>
    private Dictionary<int, TimeSpan> previous = new();
    private DateTime previousTime = DateTime.UtcNow;

    public List<HeavyProcess> Top(int count)
    {
        var now = DateTime.UtcNow;
        // Available CPU time in the interval, e.g. 1000 ms on 8 cores gives 8000, so a process
        // that used 2000 ms more scores 0.25.
        var elapsed = (now - previousTime).TotalMilliseconds * Environment.ProcessorCount;
        var current = new Dictionary<int, TimeSpan>();
        var rows = new List<HeavyProcess>();
        foreach (var p in Process.GetProcesses())
            using (p)
                try
                {
                    // Skips process ids 0 and 4 and this process itself.
                    if (p.Id is 0 or 4 || p.Id == Environment.ProcessId) continue;
                    var time = p.TotalProcessorTime;
                    current[p.Id] = time;
                    // A process missing from the previous sample, as on the first call, gets 0;
                    // Clamp keeps the result within 0..1.
                    var cpu = previous.TryGetValue(p.Id, out var old) && elapsed > 0
                        ? (time - old).TotalMilliseconds / elapsed : 0;
                    rows.Add(new(p.Id, p.ProcessName, p.WorkingSet64, Math.Clamp(cpu, 0, 1)));
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
        previous = current;
        previousTime = now;
        // Ranks by working set, not by CPU; a count of zero or less gives an empty list.
        return rows.OrderByDescending(p => p.Memory).Take(count).ToList();
    }
}
internal readonly record struct GameFilterSettings(int Brightness, int Contrast, int Saturation, int Warmth)
{
    /// <summary>
    /// Settings are percentages where 100 (warmth 0) means unchanged; rows are input R, G, B, A and
    /// a constant term, columns are output channels. With 100/100/100/0 every s term is 0 and keep
    /// is 1, giving the identity.
    /// </summary>
    public float[] ColorMatrix()
    {
        // Contrast is applied around the middle gray point; brightness adds a constant offset.
        var contrast = Contrast / 100f;
        var saturation = Saturation / 100f;
        // Contrast 150 scales by 1.5 and subtracts 0.25, so 0.5 gray stays at 0.5; Warmth 50 adds
        // 0.2 to red and removes 0.2 from blue.
        var offset = (1 - contrast) / 2 + Brightness / 100f;
        var warmth = Warmth / 250f;
        var sr = .2126f * (1 - saturation) * contrast;
        var sg = .7152f * (1 - saturation) * contrast;
        var sb = .0722f * (1 - saturation) * contrast;
        var keep = saturation * contrast;
        return [
            sr + keep, sr, sr, 0, 0,
            sg, sg + keep, sg, 0, 0,
            sb, sb, sb + keep, 0, 0,
            0, 0, 0, 1, 0,
            offset + warmth, offset, offset - warmth, 0, 1
        ];
    }
}

internal sealed class GameFilterOverlay : IDisposable
{
    /// <summary>
    /// Win32 window styles, extended styles, SetWindowPos flags, ShowWindow commands and the
    /// layered-alpha flag used below.
    /// </summary>
    private const int WindowPopup = unchecked((int)0x80000000), ClipChildren = 0x02000000,
        WindowChild = 0x40000000, WindowVisible = 0x10000000, ExTransparent = 0x00000020,
        ExToolWindow = 0x00000080, ExLayered = 0x00080000, ExNoActivate = 0x08000000,
        NoActivate = 0x0010, NoZOrder = 0x0004, ShowWithoutActivation = 0x0008, HideWindow = 0x0000, LayeredAlpha = 0x00000002;
    private readonly GameWindowTarget target;
    private nint host, lens;
    /// <summary>
    /// initialized pairs MagInitialize with MagUninitialize in Dispose; showing and lastBounds
    /// avoid repeating ShowWindow and SetWindowPos calls.
    /// </summary>
    private bool initialized, showing;
    private Rectangle lastBounds;
    private GameFilterOverlay(GameWindowTarget target) => this.target = target;

    public static GameFilterOverlay Start(GameWindowTarget target, GameFilterSettings settings)
    {
        var overlay = new GameFilterOverlay(target);
        try
        {
            if (!Environment.Is64BitProcess || !Native.MagInitialize()) throw Unavailable();
            overlay.initialized = true;
            // Per-monitor DPI awareness makes window coordinates physical pixels; the prior
            // context is restored in finally unless the call returned 0.
            var awareness = Native.SetThreadDpiAwarenessContext(-4);
            try
            {
                // A 1x1 hidden host that is layered, transparent to input and never activated;
                // alpha 255 makes it fully opaque.
                overlay.host = Native.CreateWindowEx(
                    ExToolWindow | ExLayered | ExTransparent | ExNoActivate,
                    "Static", "", WindowPopup | ClipChildren, 0, 0, 1, 1, 0, 0, 0, 0);
                if (overlay.host == 0 || !Native.SetLayeredWindowAttributes(overlay.host, 0, 255, LayeredAlpha)) throw Unavailable();
                overlay.lens = Native.CreateWindowEx(0, "Magnifier", "", WindowChild | WindowVisible,
                    0, 0, 1, 1, overlay.host, 0, 0, 0);
                if (overlay.lens == 0) throw Unavailable();
            }
            finally
            {
                if (awareness != 0) Native.SetThreadDpiAwarenessContext(awareness);
            }
            overlay.Update(settings);
            return overlay;
        }
        catch
        {
            // Dispose only releases what exists, so it undoes a partly finished start before the
            // exception is rethrown.
            overlay.Dispose();
            throw;
        }
    }

    public bool TargetIsOpen => target.IsOpen;

    public void Update(GameFilterSettings settings)
    {
        // Can be called again at any time to change the effect on the live lens.
        if (!Native.MagSetColorEffect(lens, settings.ColorMatrix())) throw Unavailable();
    }

    /// <summary>
    /// Returns whether the overlay is visible, hiding it when the target has no foreground client
    /// bounds.
    /// </summary>
    public bool Render()
    {
        if (!target.TryGetForegroundClientBounds(out var bounds))
        {
            if (showing) Native.ShowWindow(host, HideWindow);
            return showing = false;
        }

        var awareness = Native.SetThreadDpiAwarenessContext(-4);
        try
        {
            if (bounds != lastBounds)
            {
                // Places the host topmost over the client area and sizes the lens to fill it from
                // its top-left corner.
                if (!Native.SetWindowPos(host, -1, bounds.Left, bounds.Top, bounds.Width,
                        bounds.Height, NoActivate) ||
                    !Native.SetWindowPos(lens, 0, 0, 0, bounds.Width, bounds.Height,
                        NoZOrder | NoActivate))
                    throw Unavailable();
                lastBounds = bounds;
            }
            var source = new Native.Rect
            {
                Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom
            };
            // Refresh the capture source every frame.
            if (!Native.MagSetWindowSource(lens, source)) throw Unavailable();
            if (!showing)
                Native.ShowWindow(host, ShowWithoutActivation);
            // Forces the lens to repaint with the new source.
            Native.InvalidateRect(lens, 0, false);
            return showing = true;
        }
        finally
        {
            if (awareness != 0) Native.SetThreadDpiAwarenessContext(awareness);
        }
    }

    private static InvalidOperationException Unavailable() => new(L.T(
        "Windows tidak dapat memaparkan penapis dalam sesi ini."));

    public void Dispose()
    {
        // Destroying the host also destroys its child lens.
        if (host != 0) Native.DestroyWindow(host);
        host = lens = 0;
        if (initialized) Native.MagUninitialize();
        initialized = false;
    }

    private static class Native
    {
        [DllImport("user32.dll")]
        public static extern nint SetThreadDpiAwarenessContext(nint context);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern nint CreateWindowEx(int extendedStyle, string className, string title,
            int style, int x, int y, int width, int height, nint parent, nint menu,
            nint instance, nint parameter);
        [DllImport("user32.dll")] public static extern bool DestroyWindow(nint hwnd);
        [DllImport("user32.dll")]
        public static extern bool SetLayeredWindowAttributes(nint hwnd, uint color, byte alpha, int flags);
        [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int command);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y,
            int width, int height, int flags);
        [DllImport("user32.dll")]
        public static extern bool InvalidateRect(nint hwnd, nint rect, bool erase);
        [DllImport("Magnification.dll")] public static extern bool MagInitialize();
        [DllImport("Magnification.dll")] public static extern bool MagUninitialize();
        [DllImport("Magnification.dll")]
        public static extern bool MagSetWindowSource(nint hwnd, Rect source);
        [DllImport("Magnification.dll")]
        public static extern bool MagSetColorEffect(nint hwnd, [In] float[] effect);
        /// <summary>
        /// Matches the Win32 RECT layout of left, top, right and bottom edges.
        /// </summary>
        public struct Rect { public int Left, Top, Right, Bottom; }
    }
}
