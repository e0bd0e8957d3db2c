using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace SelteVik;

abstract class Tweak(string id, string title, string detail) {
  public string Id { get; } = id;

  // Title/Detail are localized so the restore note on the optimize page follows the
  // chosen language.
  public string Title => L.T(title);
  public string Detail => L.T(detail);

  /// <summary>
  /// Capture returns a snapshot string that this tweak's Restore must accept. TweakSession journals
  /// it before Apply runs.
  /// </summary>
  public abstract string Capture();
  public abstract void Apply();
  public abstract void Restore(string snapshot);
  public virtual string? AppliedSnapshot => null;
}

sealed record RegistryValue(string Key, string Name, int Value);

// Applies a coherent group of per-user policy values. Only a value that did not
// exist is removed during restore; an existing user's policy is never replaced by
// the Windows default. A non-DWORD value fails capture instead of being guessed.
sealed class RegistryTweak(string id, string title, string detail, Action? notify, params RegistryValue[] values) : Tweak(id, title, detail) {
  /// <summary>
  /// The snapshot is a JSON array of int?, in the same order as values. An entry is null where the
  /// key or value is absent.
  /// </summary>
  public override string Capture() => JsonSerializer.Serialize(values.Select(value => {
    using var key = Registry.CurrentUser.OpenSubKey(value.Key);
    return key?.GetValue(value.Name) switch {
      null => (int?)null,
      int number => number,
      _ => throw new InvalidOperationException(L.F("{0} mempunyai jenis nilai yang tidak disokong.", value.Name)),
    };
  }).ToArray());

  public override void Apply() {
    foreach (var value in values) {
      using var key = Registry.CurrentUser.CreateSubKey(value.Key, true)!;
      key.SetValue(value.Name, value.Value, RegistryValueKind.DWord);
    }
    // This runs once, after every value is written. For transparency it is the theme broadcast.
    notify?.Invoke();
  }

  public override void Restore(string snapshot) {
    var old = JsonSerializer.Deserialize<int?[]>(snapshot);
    // A snapshot of a different length can't be matched to values, so nothing is written.
    if (old?.Length != values.Length) throw new InvalidOperationException(L.T("Snapshot tweak tidak sah."));
    for (int i = 0; i < values.Length; i++) {
      // CreateSubKey recreates a key removed since capture. DeleteValue with false tolerates a
      // value that is already missing.
      using var key = Registry.CurrentUser.CreateSubKey(values[i].Key, true)!;
      if (old[i] is int value) key.SetValue(values[i].Name, value, RegistryValueKind.DWord);
      else key.DeleteValue(values[i].Name, false);
    }
    notify?.Invoke();
  }
}

sealed class VisualEffectsTweak : Tweak {
  // System parameter codes for the animation settings that are read; the matching
  // set code is always one higher.
  static readonly uint[] Flags = [4098, 4100, 4102, 4114, 4116, 4118, 4120, 4122, 4162];

  // The applied marker is the app's own zero-effect state rather than the
  // captured snapshot.
  public override string AppliedSnapshot => JsonSerializer.Serialize(new Snapshot(new int[Flags.Length], 0));
  public static string Normal => JsonSerializer.Serialize(new Snapshot([.. Enumerable.Repeat(1, Flags.Length)], 1));

  public VisualEffectsTweak() : base("visual", "Kurangkan kesan visual",
    "Matikan animasi tetingkap, menu, senarai, tooltip dan bayang kursor. " +
    "Berkesan serta-merta.") { }

  public override string Capture() {
    var flags = Flags.Select(code => {
      int value = 0;
      Native.Check(Native.GetInt(code, 0, ref value));
      return value;
    }).ToArray();
    var animation = Native.AnimationInfo.Create();
    Native.Check(Native.Animation(Native.GetAnimation, animation.Size, ref animation));
    return JsonSerializer.Serialize(new Snapshot(flags, animation.MinAnimate));
  }

  /// <summary>
  /// Every flag and MinAnimate are written as zero, which is the same state AppliedSnapshot
  /// describes.
  /// </summary>
  public override void Apply() => Write(new int[Flags.Length], 0);

  public override void Restore(string snapshot) {
    var old = JsonSerializer.Deserialize<Snapshot>(snapshot);
    if (old is null || old.Flags.Length != Flags.Length) throw new InvalidOperationException(L.T("Snapshot kesan visual tidak sah."));
    Write(old.Flags, old.MinAnimate);
  }

  static void Write(int[] values, int minAnimate) {
    // All flags are written before the minimize animation setting.
    for (int i = 0; i < Flags.Length; i++) Native.Check(Native.SetValue(Flags[i] + 1, 0, values[i], 3));
    var animation = Native.AnimationInfo.Create();
    animation.MinAnimate = minAnimate;
    Native.Check(Native.Animation(Native.SetAnimation, animation.Size, ref animation, 3));
  }

  sealed record Snapshot(int[] Flags, int MinAnimate);
}

// Windows' Enhance Pointer Precision feature is configured by three integers:
// threshold1, threshold2 and acceleration. Writing zero to all three turns the
// curve into a direct ratio between mouse count and pointer movement.
sealed class MouseAccelerationTweak : Tweak {
  public const string Normal = "[6,10,1]";

  public MouseAccelerationTweak() : base("mouse", "Matikan pecutan tetikus",
    "Matikan Enhance Pointer Precision supaya gerakan tetikus lebih konsisten untuk membidik.") { }

  public override string Capture() {
    var values = new int[3];
    Native.Check(Native.Mouse(Native.MouseGetAccel, 0, values));
    return JsonSerializer.Serialize(values);
  }
  public override string? AppliedSnapshot => "[0,0,0]";
  public override void Apply() => Native.Check(Native.Mouse(Native.MouseSetAccel, 0, [0, 0, 0], 3));
  public override void Restore(string snapshot) {
    var old = JsonSerializer.Deserialize<int[]>(snapshot);
    if (old?.Length != 3) throw new InvalidOperationException(L.T("Snapshot tetikus tidak sah."));
    Native.Check(Native.Mouse(Native.MouseSetAccel, 0, old, 3));
  }
}

// Applies tweaks and keeps a journal of each tweak's captured snapshot, so every
// applied tweak can be restored later, also after a restart.
sealed class TweakSession {
  readonly string journal;
  public IReadOnlyList<Tweak> All { get; }

  public TweakSession(string journal, IReadOnlyList<Tweak> tweaks) {
    this.journal = journal;
    All = tweaks;
  }

  public static IReadOnlyList<Tweak> Catalog() => [
    new RegistryTweak("gamedvr", "Matikan rakaman latar Game DVR",
      "Hentikan Game Bar merakam permainan di latar belakang. Berkesan pada permainan seterusnya.", null,
      new("System\\GameConfigStore", "GameDVR_Enabled", 0),
      new("Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "AppCaptureEnabled", 0)),
    new RegistryTweak("gamemode", "Hidupkan Game Mode",
      "Windows mengutamakan permainan dan menangguhkan kerja latar seperti Windows Update.", null,
      new RegistryValue("Software\\Microsoft\\GameBar", "AutoGameModeEnabled", 1)),
    new VisualEffectsTweak(),
    new RegistryTweak("transparency", "Matikan kesan lutsinar",
      "Kurangkan kerja GPU untuk taskbar, Start dan tetingkap lutsinar.", Native.BroadcastThemeChange,
      new RegistryValue("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "EnableTransparency", 0)),
    new MouseAccelerationTweak(),
    new RegistryTweak("toasts", "Senyapkan notifikasi pop-up",
      "Sembunyikan pop-up notifikasi apl semasa bermain. Notifikasi masih ada dalam pusat notifikasi.", null,
      new RegistryValue("Software\\Microsoft\\Windows\\CurrentVersion\\PushNotifications", "ToastEnabled", 0)),
  ];

  public ISet<string> Applied() => Load().Keys.ToHashSet();

  public int Apply(IEnumerable<string> ids) {
    var wanted = ids.ToHashSet();
    var state = Load();
    int count = 0;
    // Ids already in the journal are skipped, so a second apply never replaces the original
    // snapshot with tweaked values. Unknown ids are ignored, and tweaks run in the order of All,
    // not of ids.
    foreach (var tweak in All.Where(t => wanted.Contains(t.Id) && !state.ContainsKey(t.Id))) {
      state[tweak.Id] = tweak.Capture();
      // The snapshot is saved before Apply runs. If the process dies mid-apply, the change can
      // still be restored.
      Save(state);
      try {
        tweak.Apply();
        count++;
      } catch (Exception ex) {
        // Best-effort: put back what this tweak already changed, or its snapshot
        // will claim credit for a state the user never saw.
        try { tweak.Restore(state[tweak.Id]); state.Remove(tweak.Id); Save(state); }
        catch { /* keep the journal honest; the user can restore again */ }
        // Processing stops at the first failure. Tweaks applied earlier in this call stay applied
        // and journaled.
        throw new InvalidOperationException($"{tweak.Title}: {ex.Message}", ex);
      }
    }
    return count;
  }

  public int Restore() {
    var state = Load();
    var problems = new List<string>();
    int count = 0;
    // This loops over a copy because entries are removed as they succeed.
    foreach (var (id, old) in state.ToList()) {
      var tweak = All.FirstOrDefault(t => t.Id == id);
      try {
        tweak?.Restore(old);
        // An id with no matching tweak is dropped from the journal without being counted. A failed
        // restore stays journaled for another attempt.
        state.Remove(id);
        // Saving after each entry keeps the journal in step if a later restore fails.
        Save(state);
        if (tweak is not null) count++;
      } catch (Exception ex) {
        problems.Add((tweak?.Title ?? id) + ": " + ex.Message);
      }
    }
    if (problems.Count > 0) throw new InvalidOperationException(L.T("Sebahagian tweak gagal dipulihkan.") + "\n" + string.Join("\n", problems));
    return count;
  }

  Dictionary<string, string> Load() {
    // Only a missing file or folder means nothing is applied. A corrupt or unreadable journal
    // throws.
    try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(journal)) ?? []; }
    catch (FileNotFoundException) { return []; }
    catch (DirectoryNotFoundException) { return []; }
  }

  void Save(Dictionary<string, string> state) {
    // An empty journal is deleted rather than written, so Applied() then returns an empty set.
    if (state.Count == 0) { File.Delete(journal); return; }
    Directory.CreateDirectory(Path.GetDirectoryName(journal)!);
    // The journal is written to a temp file, flushed to disk, then moved over the old one. A crash
    // therefore leaves either the old or the new journal whole.
    string temp = journal + ".tmp";
    using (var file = File.Create(temp)) {
      JsonSerializer.Serialize(file, state);
      file.Flush(true);
    }
    File.Move(temp, journal, true);
  }
}
