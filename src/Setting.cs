using System.Text.Json;

namespace SelteVik;

/// <summary>
/// One independent performance setting. Users switch each on/off separately.
/// </summary>
internal sealed class Setting
{
    public Setting(string id, Category category, string title, string detail, Mark tags, params Op[] ops)
    { Id = id; Category = category; Title = title; Detail = detail; Tags = tags; _ops = ops; }

    public string Id { get; }
    public Category Category { get; }
    public string Title { get; }
    public string Detail { get; }
    public Mark Tags { get; }
    public bool AdvancedPerformance => Tags.HasFlag(Mark.AdvancedPerformance);
    /// <summary>
    /// Both danger-page settings and advanced ones require confirmation.
    /// </summary>
    public bool RequiresConfirmation => Category == Category.Bahaya || AdvancedPerformance;
    public IReadOnlyList<Op> Ops => _ops;
    private readonly Op[] _ops;

    /// <summary>Appears on its home page; advanced performance settings also appear on
    /// the danger page.</summary>
    public bool AppearsOn(Category page) => Category == page || (page == Category.Bahaya && AdvancedPerformance);

    /// <summary>On only when every reporting op matches; null when no op can tell.</summary>
    public bool? Detect()
    {
        // Every op is queried with no short-circuit; an exception from any op propagates to the
        // caller. Examples: [true, null, false] gives false, and [null, null] gives null.
        var informative = _ops.Select(op => op.Matches()).Where(result => result.HasValue).ToList();
        return informative.Count == 0 ? null : informative.All(result => result!.Value);
    }
}

/// <summary>
/// Applies and reverts <see cref="Setting"/>s through a durable snapshot journal, so a
/// crash mid-change — or a restart after one — always leaves a way back.
/// <para>
/// A setting is recorded the moment it is switched on, not once all of its changes have
/// landed: each Op snapshots its own state before writing. If an Op fails part-way, the
/// changes already made are reverted in place and the journal entry is discarded, so a
/// setting is never reported on while half of it is still in force.
/// </para>
/// </summary>
internal sealed class TweakEngine(string journal, IReadOnlyList<Setting> settings)
{
    private readonly string _journal = journal;
    private readonly object gate = new();
    public IReadOnlyList<Setting> All => settings;

    public bool IsApplied(Setting setting)
    {
        // The journal holds captured baselines, so journal presence alone cannot always say
        // whether a setting is on. Advanced and power-plan settings answer from the journal;
        // the rest use live detection and fall back to the journal when no Op can tell.
        bool journaled;
        lock (gate) journaled = Load().ContainsKey(setting.Id);
        // All() is true for an empty op list, so a setting without ops also answers from the
        // journal.
        if (setting.AdvancedPerformance ||
            setting.Ops.All(op => op is PowerOp))
            return journaled;
        try { return setting.Detect() ?? journaled; } catch { return journaled; }
    }

    public int BackupCount { get { lock (gate) return Load().Count; } }

    public void Enable(Setting setting)
    {
        lock (gate)
        {
            var state = Load();
            // An existing entry is reused, so re-enabling after a crash applies against the
            // original baseline rather than the already changed state.
            var needsSnapshot = !state.TryGetValue(setting.Id, out var stored);
            if (needsSnapshot)
            {
                // Every capture happens before any write. A capture that throws leaves the journal
                // untouched.
                stored = [.. setting.Ops.Select(op => op.Capture())];
                // When every capture of a power-only setting fails, the active plan lacks the
                // setting, and the setting is refused before being journaled.
                if (setting.Ops.All(op => op is PowerOp) && stored.All(snapshot => snapshot == null))
                    throw new InvalidOperationException(L.T("Tetapan ini tidak tersedia untuk pelan kuasa aktif."));
                state[setting.Id] = stored;
                // The journal is saved before the first write; this ordering is what lets a crash
                // be undone later.
                Save(state);
            }
            // The snapshot count must equal the op count, or indices would pair baselines with the
            // wrong ops.
            if (stored == null || stored.Length != setting.Ops.Count)
                throw new InvalidOperationException(L.T("Rekod sesi tidak sah."));
            var index = 0;
            try
            {
                foreach (var op in setting.Ops)
                {
                    // The index advances before the call, so the failing op is included in the
                    // rollback and any partial write is undone too.
                    var snapshot = stored[index++];
                    op.ApplyCaptured(snapshot);
                }
            }
            catch (Exception ex)
            {
                var issues = new List<string>();
                for (var step = index - 1; step >= 0; step--)
                {
                    try { setting.Ops[step].Restore(stored[step], true); }
                    catch (Exception stepFailure) { issues.Add(stepFailure.Message); }
                }
                // If rollback fails, the journal entry is kept so a later Disable or RestoreAll
                // can retry.
                if (issues.Count > 0)
                    throw new InvalidOperationException(L.F("{0}\nPemulihan tertangguh. {1}", ex.Message, string.Join(" ", issues)), ex);
                // Only an entry created by this call is removed; a baseline from an earlier
                // session survives.
                if (needsSnapshot) { state.Remove(setting.Id); Save(state); }
                throw new InvalidOperationException(setting.Title + ": " + ex.Message, ex);
            }
        }
    }

    public void Disable(Setting setting)
    {
        lock (gate)
        {
            var state = Load();
            var hadSnapshot = state.TryGetValue(setting.Id, out var stored);
            if (hadSnapshot && (stored == null || stored.Length != setting.Ops.Count))
                throw new InvalidOperationException(L.T("Rekod sesi tidak sah."));
            // Without a snapshot, advanced and power-plan settings have no baseline to go
            // back to, so switching them off leaves the system as it is.
            if (!hadSnapshot && (setting.AdvancedPerformance ||
                setting.Ops.All(op => op is PowerOp))) return;
            var issues = new List<string>();
            // Restore runs in reverse apply order and continues past failures, so one broken op
            // does not block the rest.
            for (var index = setting.Ops.Count - 1; index >= 0; index--)
            {
                try { setting.Ops[index].Restore(hadSnapshot ? stored![index] : null, hadSnapshot); }
                catch (Exception ex) { issues.Add(ex.Message); }
            }
            // On any failure the entry stays in the journal for a retry.
            if (issues.Count > 0) throw new InvalidOperationException(setting.Title + ": " + string.Join(" ", issues));
            state.Remove(setting.Id);
            Save(state);
        }
    }

    /// <summary>Safety net for "turned on, never turned off". It never closes the app.</summary>
    public int RestoreAll()
    {
        List<string> applied;
        // The key list is copied first; each Disable then takes the lock on its own.
        lock (gate) applied = [.. Load().Keys];
        var failures = new List<string>();
        var restored = 0;
        foreach (var id in applied)
        {
            var setting = settings.FirstOrDefault(s => s.Id == id);
            // Journal entries with no matching setting are left in place.
            if (setting == null) continue;
            try { Disable(setting); restored++; }
            catch (Exception ex) { failures.Add(ex.Message); }
        }
        // Every setting is attempted before the combined failure is thrown; the count excludes
        // failed settings.
        if (failures.Count > 0) throw new InvalidOperationException(string.Join("\n", failures));
        return restored;
    }

    // Written through a temp file and renamed over the target (an atomic replace on NTFS),
    // so a crash mid-write leaves the previous journal readable instead of a torn one —
    // which would otherwise be read back as "no snapshots" and orphan every active change.
    private Dictionary<string, string?[]> Load()
    {
        // Malformed JSON throws instead of reading as empty, so a later Save cannot wipe the
        // existing entries.
        try { return JsonSerializer.Deserialize<Dictionary<string, string?[]>>(File.ReadAllText(_journal)) ?? new(); }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
    }

    private void Save(Dictionary<string, string?[]> state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_journal)!);
        var temp = _journal + ".tmp";
        // File.Create truncates any leftover temp file from an interrupted save.
        using (var stream = File.Create(temp))
        {
            JsonSerializer.Serialize(stream, state);
            // Flush(true) forces the bytes to disk before the rename makes them the journal.
            stream.Flush(true);
        }
        File.Move(temp, _journal, overwrite: true);
    }
}
