using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SelteVik;

// Win32 calls of the tweaks: SystemParametersInfo for the animation flags, the minimize
// animation and mouse acceleration, and the broadcast that tells Explorer a theme value changed.
static class Native {
  public const uint GetAnimation = 0x0048, SetAnimation = 0x0049, MouseGetAccel = 0x0003, MouseSetAccel = 0x0004;

  [StructLayout(LayoutKind.Sequential)]
  public struct AnimationInfo {
    public uint Size;
    public int MinAnimate;
    public static AnimationInfo Create() => new() { Size = (uint)Marshal.SizeOf<AnimationInfo>() };
  }

  [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
  public static extern bool GetInt(uint action, uint param, ref int value, uint winIni = 0);

  // The SET codes of the animation flags take the new value in place of the pointer.
  [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
  public static extern bool SetValue(uint action, uint param, nint value, uint winIni = 0);

  [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
  public static extern bool Animation(uint action, uint param, ref AnimationInfo info, uint winIni = 0);

  [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
  public static extern bool Mouse(uint action, uint param, int[] values, uint winIni = 0);

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  static extern nint SendMessageTimeout(nint window, uint message, nint wParam, string lParam, uint flags, uint timeout, out nint result);

  /// <summary>Throws the thread's last Windows error when a call failed.</summary>
  public static void Check(bool ok) {
    if (!ok) throw new Win32Exception();
  }

  // WM_SETTINGCHANGE with "ImmersiveColorSet" to every top-level window, with a short timeout
  // so a hung window can't hold up the tweak.
  public static void BroadcastThemeChange() => SendMessageTimeout(0xFFFF, 0x001A, 0, "ImmersiveColorSet", 0x0002, 100, out _);
}
