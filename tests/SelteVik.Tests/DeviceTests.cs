/*
 * Checks DeviceTools' affinity and MSI settings against the registry key of a PCI device that
 * exists only for these tests; Dispose deletes the device's whole Enum subtree, so every test
 * starts without any keys.
 */
using Microsoft.Win32;

namespace SelteVik.Tests;

public class DeviceTests : IDisposable
{
    /// <summary>
    /// The VEN_SELTEVIKTEST&amp;DEV_0001 part of the instance id matches the tree that Dispose
    /// deletes.
    /// </summary>
    private readonly PciDevice device = new("Test GPU", "Display", @"PCI\VEN_SELTEVIKTEST&DEV_0001\4&1&0&0008");

    public void Dispose() => Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Enum\PCI\VEN_SELTEVIKTEST&DEV_0001", false);

    [Fact]
    public void AffinityRoundTripsPriorityAndCoreAsTheIrqCardSetsThem()
    {
        // Priority 7 and core 3 must read back unchanged.
        DeviceTools.SetAffinity(device, 7, 3);
        Assert.Equal((7, 3), DeviceTools.Affinity(device));

        // "Teras: lalai" and priority 0 clear the policy back to the system's choice.
        DeviceTools.SetAffinity(device, 0, -1);
        Assert.Equal((0, -1), DeviceTools.Affinity(device));
        using var key = Registry.LocalMachine.OpenSubKey(device.Key + @"\Affinity Policy");
        // Clearing removes every value under Affinity Policy instead of writing defaults.
        Assert.Empty(key!.GetValueNames());
    }

    [Fact]
    public void AMaskOfSeveralCoresReadsAsSystemDecides()
    {
        using (var key = Registry.LocalMachine.CreateSubKey(device.Key + @"\Affinity Policy"))
        {
            key.SetValue("DevicePolicy", 4, RegistryValueKind.DWord);
            // Mask 0x06 sets bits 1 and 2, which is two cores, so Affinity reports (0, -1) even
            // though a policy of 4 is set.
            key.SetValue("AssignmentSetOverride", new byte[] { 0x06 }, RegistryValueKind.Binary);
        }
        Assert.Equal((0, -1), DeviceTools.Affinity(device));
    }

    [Fact]
    public void MsiIsNullWithoutTheKeyAndFollowsSetMsi()
    {
        Assert.Null(DeviceTools.MsiEnabled(device));
        // SetMsi does not create the MessageSignaledInterruptProperties key; it throws until the
        // key exists.
        Assert.Throws<InvalidOperationException>(() => DeviceTools.SetMsi(device, true));
        Registry.LocalMachine.CreateSubKey(device.Key + @"\MessageSignaledInterruptProperties").Dispose();
        DeviceTools.SetMsi(device, true);
        Assert.True(DeviceTools.MsiEnabled(device));
    }
}
