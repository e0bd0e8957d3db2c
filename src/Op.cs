using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SelteVik;

/// <summary>
/// One primitive operation a performance setting is made of. Every Op knows how to
/// snapshot, apply and restore itself, which is what makes each control symmetric and
/// independent instead of one opaque script per row.
/// </summary>
internal abstract class Op
{
    /// <summary>Snapshot the current state. Taken once, on the first switch-on, and kept
    /// until switch-off — so toggling on and off repeatedly never overwrites the baseline.</summary>
    public virtual string? Capture() => null;

    public abstract void Apply();

    /// <summary>Apply using a previously captured baseline. Ops that need the snapshot
    /// while applying override this; the default simply applies.</summary>
    public virtual void ApplyCaptured(string? snapshot) => Apply();

    public abstract void Restore(string? snapshot, bool hasSnapshot);

    /// <summary>true = the system is already in this state, false = it is not,
    /// null = cannot tell.</summary>
    public virtual bool? Matches() => null;
}

/// <summary>
/// Writes one DWORD or string value. Restoring without a snapshot writes the normal value, and a
/// null normal deletes the value.
/// </summary>
internal sealed class RegOp : Op
{
    public RegOp(string path, string name, object value, object? normal = null,
        string? guard = null, bool detect = true)
    {
        _path = path; _name = name; _value = value; _normal = normal; _guard = guard; _detect = detect;
    }

    private readonly string _path, _name;
    private readonly object _value;
    private readonly object? _normal;
    private readonly string? _guard;
    private readonly bool _detect;

    /// <summary>
    /// Opens a registry key in the 64-bit view; for writing, the key is created if missing.
    /// </summary>
    public static RegistryKey? Open(string path, bool write = false)
    {
        var (hive, sub) = Split(path);
        // The 64-bit view makes a 32-bit process see the same keys as the system. The returned
        // subkey stays usable after the base key is disposed.
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        return write ? baseKey.CreateSubKey(sub, true) : baseKey.OpenSubKey(sub);
    }

    public static object? Read(string path, string name)
    {
        using var key = Open(path);
        // Environment names are not expanded, so text such as %SystemRoot% is captured as stored.
        return key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
    }

    private static (RegistryHive, string) Split(string path)
    {
        // The path must look like "HKLM\sub". Without a backslash, slash is -1 and the range
        // throws before the hive check runs.
        var slash = path.IndexOf('\\');
        // Hive names are matched case-sensitively, and only these two are accepted.
        var hive = path[..slash] switch
        {
            "HKLM" => RegistryHive.LocalMachine,
            "HKCU" => RegistryHive.CurrentUser,
            _ => throw new ArgumentException(L.F("Hive tidak disokong: {0}", path)),
        };
        return (hive, path[(slash + 1)..]);
    }

    // A guarded Op is skipped entirely when its guard key does not exist.
    private bool Skipped
    {
        get
        {
            if (_guard == null) return false;
            using var key = Open(_guard);
            return key == null;
        }
    }

    public override string? Capture()
    {
        if (Skipped) return null;
        // Snapshot format: "d:5" for a DWORD, "s:text" for a string, "x:text" for an expandable
        // string, and null when the value is absent. Other kinds, such as QWORD or binary, throw.
        var value = Read(_path, _name);
        // The key is opened for the value's kind only after Read has closed its own: under Mono,
        // closing one handle to a key empties the others.
        using var key = Open(_path);
        return value switch
        {
            null => null,
            int i => "d:" + i,
            string s when key!.GetValueKind(_name) == RegistryValueKind.ExpandString => "x:" + s,
            string s => "s:" + s,
            _ => throw new InvalidOperationException(L.F("{0}: jenis nilai registry tidak disokong.", _name)),
        };
    }

    public override void Apply()
    {
        if (!Skipped) Write(_value);
    }

    public override void Restore(string? snapshot, bool hasSnapshot)
    {
        if (Skipped) return;
        // No snapshot writes _normal. A null snapshot means the value was absent, so it is
        // deleted. Otherwise the prefix selects the type: "d:4" gives 4, "s:on" gives "on" and
        // "x:%a%" gives "%a%" written back as an expandable string.
        Write(!hasSnapshot ? _normal
            : snapshot == null ? null
            : snapshot.StartsWith("d:") ? int.Parse(snapshot[2..])
            : snapshot[2..],
            hasSnapshot && snapshot?.StartsWith("x:") == true ? RegistryValueKind.ExpandString : RegistryValueKind.String);
    }

    public override bool? Matches()
    {
        if (!_detect || Skipped) return null;
        // Integers must match exactly and strings ignoring case. A missing value or a type
        // mismatch counts as not matching.
        return Read(_path, _name) switch
        {
            int i when _value is int want => i == want,
            string s when _value is string want => string.Equals(s, want, StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    private void Write(object? data, RegistryValueKind kind = RegistryValueKind.String)
    {
        // Opening for write creates the key, so a restore onto a missing key recreates it before
        // setting or deleting the value.
        using var key = Open(_path, true)!;
        switch (data)
        {
            case null:
                // throwOnMissingValue is false, so deleting a value that is already gone succeeds.
                key.DeleteValue(_name, false);
                break;
            case int dword:
                key.SetValue(_name, dword, RegistryValueKind.DWord);
                break;
            case string text:
                key.SetValue(_name, text, kind);
                break;
            default: throw new ArgumentException(L.T("Jenis nilai tidak disokong."));
        }
    }

    public static RegOp Service(string service, int start, int normal)
    {
        var key = @"HKLM\SYSTEM\CurrentControlSet\Services\" + service;
        // The guard is the service's own key, so a service that is not installed is skipped
        // instead of having its key created.
        return new(key, "Start", start, normal, key);
    }
}

internal sealed class CmdOp : Op
{
    public CmdOp(string[][] apply, string[][] revert, Func<bool?>? check = null, bool tolerant = false)
    {
        _apply = apply; _revert = revert; _check = check; _tolerant = tolerant;
    }

    public CmdOp(string[] apply, string[] revert, Func<bool?>? check = null, bool tolerant = false)
        : this([apply], [revert], check, tolerant) { }

    private readonly string[][] _apply, _revert;
    private readonly Func<bool?>? _check;
    private readonly bool _tolerant;

    public override void Apply() { foreach (var c in _apply) Shell.Run(c, _tolerant, 120000); }
    /// <summary>
    /// Reverting ignores any snapshot: the undo commands are fixed.
    /// </summary>
    public override void Restore(string? snapshot, bool hasSnapshot) { foreach (var c in _revert) Shell.Run(c, _tolerant, 120000); }
    public override bool? Matches() => _check?.Invoke();

    /// <summary>schtasks only knows Enable and Disable; to turn something off and back on
    /// you re-enable, so "off" means disabled.</summary>
    public static CmdOp Task(string path) => new(
        ["schtasks.exe", "/Change", "/TN", path, "/Disable"],
        ["schtasks.exe", "/Change", "/TN", path, "/Enable"],
        tolerant: true);
}

internal sealed class PowerOp : Op
{
    public PowerOp(string group, string setting, int value, bool battery = true, Func<string[], string>? run = null)
    {
        _group = group; _setting = setting; _value = value; _battery = battery;
        power = run ?? PowerSession.RunPowerCfg;
    }

    private readonly string _group, _setting;
    private readonly int _value;
    private readonly bool _battery;
    private readonly Func<string[], string> power;

    // Both indices of the plan that was active when the tweak was switched on.
    private sealed record Snapshot(Guid Plan, int Ac, int Dc);

    public override string? Capture()
    {
        // The plan is read outside the try, so a failure to read the active plan propagates.
        var (plan, _) = PowerSession.ReadActivePlan(power);
        // Match the hex indices at line ends: powercfg's locale decides what the labels read.
        try
        {
            var output = power.Invoke(["/qh", plan.ToString(), _group, _setting]);
            // [^\S\n] allows trailing spaces but not a line break. The last two hex indices are
            // taken as AC then DC: output ending in 0x1 and 0x0 gives Ac=1, Dc=0.
            var hits = Regex.Matches(output, @"0x([0-9a-f]+)[^\S\n]*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return hits.Count >= 2
                ? JsonSerializer.Serialize(new Snapshot(plan,
                    Convert.ToInt32(hits[^2].Groups[1].Value, 16),
                    Convert.ToInt32(hits[^1].Groups[1].Value, 16)))
                : null;
        }
        catch (InvalidOperationException) { return null; }
    }

    public override void Apply()
    {
        // Without a journal, the snapshot is taken fresh, so the preset goes to whichever plan is
        // active now.
        ApplyCaptured(Capture());
    }

    public override void ApplyCaptured(string? snapshot)
    {
        // The preset goes to the plan recorded in the snapshot; without one nothing is written.
        if (ReadSnapshot(snapshot) is { } s) Write(s.Plan, _value, _value);
    }

    public override void Restore(string? snapshot, bool hasSnapshot)
    {
        // Without a recorded snapshot, nothing is written.
        if (!hasSnapshot) return;
        if (ReadSnapshot(snapshot) is { } s) Write(s.Plan, s.Ac, s.Dc);
    }

    // Old journals hold a bare integer; accept both so an upgrade never strands a session.
    private Snapshot? ReadSnapshot(string? snapshot)
    {
        if (snapshot == null) return null;
        // A bare integer such as "5" restores both AC and DC to 5 on the plan active at restore
        // time.
        if (int.TryParse(snapshot, out var legacy))
            return new Snapshot(PowerSession.ReadActivePlan(power).Plan, legacy, legacy);
        return JsonSerializer.Deserialize<Snapshot>(snapshot);
    }

    private void Write(Guid plan, int ac, int dc)
    {
        var planId = plan.ToString();
        // Invariant culture keeps the index in plain ASCII digits whatever the locale.
        power.Invoke(["/setacvalueindex", planId, _group, _setting, ac.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        // When _battery is false, the DC index is left untouched.
        if (_battery) power.Invoke(["/setdcvalueindex", planId, _group, _setting, dc.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        // Only re-activate the plan we were looking at; never yank the user onto another.
        if (PowerSession.ReadActivePlan(power).Plan == plan) power.Invoke(["/setactive", planId]);
    }
}

/// <summary>
/// Wraps a <see cref="Tweak"/> as an Op; restoring without a snapshot falls back to the
/// given normal state.
/// </summary>
internal sealed class TweakOp : Op
{
    public TweakOp(Tweak tweak, string normal)
    {
        _tweak = tweak; _normal = normal;
    }

    private readonly Tweak _tweak;
    private readonly string _normal;

    public override string? Capture() => _tweak.Capture();
    public override void Apply() => _tweak.Apply();
    public override void Restore(string? snapshot, bool hasSnapshot)
        => _tweak.Restore(hasSnapshot && snapshot != null ? snapshot : _normal);

    // Only a state recorded by Apply can be matched against.
    public override bool? Matches()
    {
        var applied = _tweak.AppliedSnapshot;
        // Matching is an exact string comparison of a fresh capture against the state recorded at
        // apply.
        return applied == null ? null : _tweak.Capture() == applied;
    }
}

/// <summary>
/// Runs the same action both when a setting is applied and when it is restored.
/// </summary>
internal sealed class NotifyOp : Op
{
    public NotifyOp(Action action) => _action = action;

    private readonly Action _action;

    public override void Apply() => _action();
    /// <summary>
    /// Capture stays null, so the journal holds null for this op.
    /// </summary>
    public override void Restore(string? snapshot, bool hasSnapshot) => _action();
}
