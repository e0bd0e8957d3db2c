/*
 * Loads the Dashboard's IRQ list through its private LoadIrq, using a shell script named
 * powershell.exe that prints one GPU as JSON and an MSI key holding MSISupported 0, then clicks
 * that row's MSI switch. The static constructor forces DashboardTests' static constructor to run,
 * so the kernel32 library is built and loaded first. The constructor sets up PATH, the script and
 * the registry; Dispose puts PATH back and deletes the device tree and the folder. The theory runs
 * once with a paid account and once with an unpaid one.
 */
using System.Reflection;
using Microsoft.Win32;

namespace SelteVik.Tests;

// The Devices page's PCI rows, with PowerShell answering Get-PnpDevice with one GPU whose MSI is off.
public sealed class DevicesPageTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "seltevik-devices-" + Guid.NewGuid().ToString("N"));
    private readonly string? path = Environment.GetEnvironmentVariable("PATH");
    /// <summary>
    /// The last segment of the instance id is the text the row label shows after the MSI state.
    /// </summary>
    private readonly PciDevice gpu = new("NVIDIA GeForce RTX 4070", "Display", @"PCI\VEN_10DE&DEV_SELTEVIK\4&1A2B3C4D&0&0008");

    /// <summary>
    /// RunClassConstructor runs DashboardTests' static constructor, at most once per process, even
    /// when no DashboardTests test runs first.
    /// </summary>
    static DevicesPageTests() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DashboardTests).TypeHandle);

    public DevicesPageTests()
    {
        var tools = Directory.CreateDirectory(Path.Combine(folder, "bin")).FullName;
        var powershell = Path.Combine(tools, "powershell.exe");
        // The quoted 'EOF' heredoc stops the shell from expanding $ signs or quotes inside the
        // JSON.
        File.WriteAllText(powershell, "#!/bin/sh\ncat <<'EOF'\n" +
            System.Text.Json.JsonSerializer.Serialize(new { FriendlyName = gpu.Name, gpu.Class, InstanceId = gpu.Id }) + "\nEOF\n");
        Shell.Run(["chmod", "+x", powershell]);
        Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
        using var msi = Registry.LocalMachine.CreateSubKey(gpu.Key + @"\MessageSignaledInterruptProperties");
        // MSISupported 0 is what makes the row read "MSI: Mati".
        msi.SetValue("MSISupported", 0, RegistryValueKind.DWord);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", path);
        Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Enum\PCI\VEN_10DE&DEV_SELTEVIK", false);
        Directory.Delete(folder, true);
    }


    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheMsiSwitchOfARowSetsMsiForAPremiumAccountOnly(bool paid)
    {
        var account = DashboardTests.Account(folder, paid);
        DashboardTests.OwnMessageQueue();
        using var dashboard = new Dashboard(new PowerSession(folder, _ => ""), new TweakEngine(Path.Combine(folder, "journal.json"), []), folder, account);
        // LoadIrq fills irqList without blocking, so the next lines wait until a switch shows up
        // in it.
        typeof(Dashboard).GetMethod("LoadIrq", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(dashboard, []);
        var list = (Control)typeof(Dashboard).GetField("irqList", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dashboard)!;
        ToggleSwitch Switch() => list.Controls.Cast<Control>().SelectMany(DashboardTests.All).OfType<ToggleSwitch>().SingleOrDefault();
        DashboardSystemTests.Until(() => Switch() != null);
        var row = DashboardTests.All(list).ToList();
        // UseMnemonic false keeps the & characters of the instance id as plain text instead of
        // turning them into access-key markers.
        Assert.Contains(row, c => c is Label { Text: "MSI: Mati  ·  4&1A2B3C4D&0&0008", UseMnemonic: false });
        Assert.Equal(["Tetapkan", "Duplikasi"], row.OfType<Button>().Select(b => b.Text));

        // The unpaid account's PRO prompt is cancelled as soon as it opens.
        using var cancel = new System.Windows.Forms.Timer { Interval = 50 };
        // The timer ticks on the pumped UI thread every 50 ms and closes every open form except
        // the dashboard, recording that a prompt appeared.
        var prompted = false;
        cancel.Tick += (_, _) =>
        {
            foreach (var prompt in Application.OpenForms.Cast<Form>().Where(form => form != dashboard).ToList()) { prompted = true; prompt.Close(); }
        };
        cancel.Start();
        var status = (Label)typeof(Dashboard).GetField("irqStatus", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dashboard)!;
        // Invokes the protected OnClick, which raises Click just as a user's click would.
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Switch(), [EventArgs.Empty]);
        // A paid account is done when the status text reports "ditetapkan"; an unpaid one is done
        // once its prompt has been closed.
        DashboardSystemTests.Until(() => paid ? status.Text.Contains("ditetapkan") : prompted);
        // One more pump runs the continuations still queued after the wait, before the asserts.
        DashboardTests.Pump();

        // MSI gets set, and the switch turns on, only for the paid account.
        Assert.Equal(paid, DeviceTools.MsiEnabled(gpu));
        Assert.Equal(paid, Switch().On);
    }
}
