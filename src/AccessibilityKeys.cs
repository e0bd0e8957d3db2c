using System.Runtime.InteropServices;

namespace SelteVik;

/// <summary>
/// Switches off the Sticky, Filter and Toggle Keys shortcuts (Shift five times, right Shift held,
/// Num Lock held) that pop a dialog over a full-screen game, and puts them back afterwards.
/// </summary>
internal static class AccessibilityKeys
{
    // SPI_GETSTICKYKEYS, SPI_GETFILTERKEYS and SPI_GETTOGGLEKEYS (each SET is one higher), and the
    // size of each structure in ints: cbSize comes first and dwFlags second in all three.
    private static readonly (uint Get, int Ints)[] Features = [(0x003A, 2), (0x0032, 6), (0x0034, 2)];
    private const int FeatureOn = 0x1, HotkeyActive = 0x4, ConfirmHotkey = 0x8;

    private static int[][]? saved;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint size, int[] data, uint winIni);

    public static void Disable()
    {
        // The user's own settings are remembered once, so disabling twice can't lose them.
        if (saved != null) return;
        saved = [.. Features.Select(feature =>
        {
            var data = new int[feature.Ints];
            data[0] = feature.Ints * sizeof(int);
            Native.Check(SystemParametersInfo(feature.Get, (uint)data[0], data, 0));
            return data;
        })];
        for (int i = 0; i < Features.Length; i++)
        {
            // A feature the user keeps on is left as it is; winIni 0 keeps the change to this sign-in.
            if ((saved[i][1] & FeatureOn) != 0) continue;
            var data = (int[])saved[i].Clone();
            data[1] &= ~(HotkeyActive | ConfirmHotkey);
            Native.Check(SystemParametersInfo(Features[i].Get + 1, (uint)data[0], data, 0));
        }
    }

    public static void Restore()
    {
        if (saved == null) return;
        for (int i = 0; i < Features.Length; i++)
            Native.Check(SystemParametersInfo(Features[i].Get + 1, (uint)saved[i][0], saved[i], 0));
        saved = null;
    }
}
