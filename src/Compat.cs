using System.Numerics;

namespace SelteVik;

/// <summary>Newer BCL members the files call that net48 and Polyfill lack.</summary>
internal static class Compat
{
    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(FileAttributes)
    {
        public static FileAttributes None => 0;
    }

    extension(BitOperations)
    {
        public static int PopCount(ulong value)
        {
            int count = 0;
            for (; value != 0; value &= value - 1) count++;
            return count;
        }

        public static int TrailingZeroCount(ulong value)
        {
            if (value == 0) return 64;
            int count = 0;
            for (; (value & 1) == 0; value >>= 1) count++;
            return count;
        }
    }

    extension(TextBox box)
    {
        /// <summary>The cue the box shows while empty (EM_SETCUEBANNER), set once it has a window.</summary>
        public string PlaceholderText
        {
            set
            {
                if (box.IsHandleCreated) SetCue();
                else box.HandleCreated += (_, _) => SetCue();

                void SetCue()
                {
                    // Without the Win32 call the box simply shows no cue.
                    try { SendMessage(box.Handle, 0x1501, (IntPtr)1, value); }
                    catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
                }
            }
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
}

/// <summary>Single-precision maths, missing from net48, as Logo calls it.</summary>
internal static class MathF
{
    public static float Cos(float x) => (float)Math.Cos(x);

    public static float Sin(float x) => (float)Math.Sin(x);
}
