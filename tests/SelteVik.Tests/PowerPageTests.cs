using System.Reflection;

namespace SelteVik.Tests;

// The Power page against the powercfg stand-in in stubs/tools, with its state in a folder of the test's own.
public sealed class PowerPageTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "seltevik-powerpage-" + Guid.NewGuid().ToString("N"));
    private readonly string? path = Environment.GetEnvironmentVariable("PATH"), state = Environment.GetEnvironmentVariable("SELTEVIK_STUB_STATE");

    static PowerPageTests() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DashboardTests).TypeHandle);

    public PowerPageTests()
    {
        // Walk up from the build output to the folder that holds stubs/build.sh.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "build.sh"))) root = Path.GetDirectoryName(root)!;
        // The tools folder goes first on PATH, so its powercfg is the one run.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "tools") + Path.PathSeparator + path);
        // Each test gets its own state folder, so plan changes never carry over.
        Environment.SetEnvironmentVariable("SELTEVIK_STUB_STATE", folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", path);
        // Both variables go back to their earlier values, null included.
        Environment.SetEnvironmentVariable("SELTEVIK_STUB_STATE", state);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void TheEditorReadsThePlanThatBoostMadeActive()
    {
        DashboardTests.OwnMessageQueue();
        using var dashboard = new Dashboard(new PowerSession(folder), new TweakEngine(Path.Combine(folder, "journal.json"), []), folder, new JalroliaAccount(folder));
        T Field<T>(string name) => (T)typeof(Dashboard).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dashboard)!;
        // The editor's first field, the minimum processor state.
        var field = ((Array)Field<object>("editor")).GetValue(0)!;
        var minimum = (NumericUpDown)field.GetType().GetProperty("Input")!.GetValue(field)!;
        // The power page is built before its editor is loaded.
        typeof(Dashboard).GetMethod("EnsurePage", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(dashboard, ["power"]);
        var load = (Task)typeof(Dashboard).GetMethod("LoadEditor", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(dashboard, [])!;
        // LoadEditor returns a Task. Wait for it before reading the value.
        DashboardSystemTests.Until(() => load.IsCompleted);
        // Balanced's minimum processor state is 5 %, High performance's 100 %.
        Assert.Equal(5, minimum.Value);

        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Field<Button>("boost"), [EventArgs.Empty]);
        // Boost changes the plan and the editor refreshes later, so wait rather than assert at
        // once.
        DashboardSystemTests.Until(() => minimum.Value == 100);
        // The plan list marks the new plan active too.
        DashboardSystemTests.Until(() => DashboardTests.All(Field<Control>("planList")).OfType<Label>().Any(label => label.Text.StartsWith("Aktif · 8c5e7fda")));
    }
}
