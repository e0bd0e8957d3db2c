/*
 * Lists attached displays with their current mode and the highest refresh rate Windows offers at
 * that resolution, and changes a display's refresh rate. `Displays` walks the adapters, skips
 * those not attached to the desktop, reads each current mode, then scans every mode index for
 * higher rates at the same width and height. `SetRefreshRate` reads the current mode again,
 * replaces only its frequency and applies it with a registry update. Every mode buffer comes from
 * `Mode`, which fills in the size field the API checks.
 */
using System.Runtime.InteropServices;

namespace SelteVik;

/// <summary>An attached display at its current resolution; MaxHz is the highest rate Windows
/// offers at that resolution.</summary>
internal sealed record DisplayInfo(string Name, string Device, int Width, int Height, int Hz, int MaxHz);

/// <summary>Reads and sets monitor refresh rates through Windows' display settings API.</summary>
internal static class DisplayTools
{
    /// <summary>
    /// ENUM_CURRENT_SETTINGS: asks for the active mode instead of a numbered mode.
    /// </summary>
    private const int EnumCurrentSettings = -1;
    /// <summary>
    /// DISPLAY_DEVICE_ATTACHED_TO_DESKTOP in `StateFlags`.
    /// </summary>
    private const int AttachedToDesktop = 0x1;
    /// <summary>
    /// DM_DISPLAYFREQUENCY: marks `dmDisplayFrequency` as the only field being changed.
    /// </summary>
    private const int DisplayFrequencyField = 0x400000;
    /// <summary>
    /// CDS_UPDATEREGISTRY: the new mode is saved as well as applied.
    /// </summary>
    private const int UpdateRegistry = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        /// <summary>
        /// Must hold the structure's size before each call, which is why the loop resets it every
        /// iteration.
        /// </summary>
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    // DEVMODEW with the display member of its union.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        /// <summary>
        /// Field order and sizes must match DEVMODEW exactly, or every later field, including
        /// resolution and frequency, is read from the wrong offset.
        /// </summary>
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, int index, ref DisplayDevice info, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string device, ref DevMode devMode, nint window, int flags, nint param);

    public static List<DisplayInfo> Displays()
    {
        var list = new List<DisplayInfo>();
        var adapter = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() };
        for (int i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++, adapter.cb = Marshal.SizeOf<DisplayDevice>())
        {
            // Adapters not attached to the desktop have no current mode worth listing.
            if ((adapter.StateFlags & AttachedToDesktop) == 0) continue;
            var current = Mode();
            if (!EnumDisplaySettings(adapter.DeviceName, EnumCurrentSettings, ref current)) continue;
            // The highest rate among the modes at the current resolution; a rate that needs
            // another resolution is not offered.
            int max = current.dmDisplayFrequency;
            var mode = Mode();
            // Mode indices count up from 0 until the call fails. With a current mode of 1920x1080
            // at 60 Hz and modes 1920x1080@144 and 2560x1440@165, max is 144.
            for (int m = 0; EnumDisplaySettings(adapter.DeviceName, m, ref mode); m++)
                if (mode.dmPelsWidth == current.dmPelsWidth && mode.dmPelsHeight == current.dmPelsHeight)
                    max = Math.Max(max, mode.dmDisplayFrequency);
            // The monitor's own name sits one level below its adapter.
            var monitor = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() };
            // Falls back to the adapter's description when no monitor is reported under it.
            string name = EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, 0) ? monitor.DeviceString : adapter.DeviceString;
            list.Add(new DisplayInfo(name, adapter.DeviceName, current.dmPelsWidth, current.dmPelsHeight, current.dmDisplayFrequency, max));
        }
        return list;
    }

    public static void SetRefreshRate(string device, int hz)
    {
        var mode = Mode();
        if (!EnumDisplaySettings(device, EnumCurrentSettings, ref mode))
            throw new InvalidOperationException(L.F("Tetapan paparan {0} tidak dapat dibaca.", device));
        mode.dmDisplayFrequency = hz;
        // Only the frequency flag is set, so resolution and the other fields of the read mode are
        // not applied as changes.
        mode.dmFields = DisplayFrequencyField;
        // Any nonzero result is a refusal code and is passed into the exception text.
        int result = ChangeDisplaySettingsEx(device, ref mode, 0, UpdateRegistry, 0);
        if (result != 0) throw new InvalidOperationException(L.F("Windows menolak {0} Hz (kod {1}).", hz, result));
    }

    /// <summary>
    /// `dmSize` tells the API which DEVMODE layout it was given; the calls above depend on it being
    /// set.
    /// </summary>
    private static DevMode Mode() => new() { dmSize = (short)Marshal.SizeOf<DevMode>() };
}
