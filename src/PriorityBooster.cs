using System.ComponentModel;
using System.Diagnostics;

namespace SelteVik;

/// <summary>A running app with a window, as the process pickers list it.</summary>
internal sealed record ProcessChoice(int Id, string Name, string Title)
{
    public override string ToString() => $"{Title} ({Name})";
}

/// <summary>
/// Raises chosen apps to High priority and remembers the priority each had, so RestoreAll can
/// put them back.
/// </summary>
internal sealed class PriorityBooster
{
    private readonly Dictionary<int, (string Name, ProcessPriorityClass Priority)> raised = [];

    /// <summary>Running apps with a window, this one left out, by name.</summary>
    public static List<ProcessChoice> Candidates()
    {
        var choices = new List<ProcessChoice>();
        foreach (var process in Process.GetProcesses())
            using (process)
                try
                {
                    if (process.Id != Environment.ProcessId && process.MainWindowHandle != IntPtr.Zero && process.MainWindowTitle.Length > 0)
                        choices.Add(new(process.Id, process.ProcessName, process.MainWindowTitle));
                }
                catch (InvalidOperationException) { }
        return [.. choices.OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase)];
    }

    public string Raise(ProcessChoice choice)
    {
        using var process = Process.GetProcessById(choice.Id);
        // Only the first raise is remembered, so a second one keeps the app's own priority.
        if (!raised.ContainsKey(choice.Id)) raised[choice.Id] = (process.ProcessName, process.PriorityClass);
        process.PriorityClass = ProcessPriorityClass.High;
        return L.F("{0} kini pada prioriti Tinggi.", choice.Name);
    }

    public void RestoreAll()
    {
        foreach (var (id, (name, priority)) in raised)
            try
            {
                using var process = Process.GetProcessById(id);
                // An id now used by another program is left alone.
                if (process.ProcessName == name) process.PriorityClass = priority;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { }
        raised.Clear();
    }
}
