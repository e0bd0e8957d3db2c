using Microsoft.Win32;

namespace SelteVik.Tests;

public class HiddenPowerSettingsTests
{
    private const string Root = @"SYSTEM\CurrentControlSet\Control\Power\PowerSettings";

    [Fact]
    public void UnhideShowsHiddenPowerSettingsAndRestorePutsBackTheirAttributes()
    {
        // A subgroup of our own, so the test sees its settings whatever else the store holds.
        var group = $@"{Root}\{Guid.NewGuid()}";
        // The backup holds the old attributes for Restore to put back.
        var backup = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        using (var hidden = Registry.LocalMachine.CreateSubKey(group + @"\hidden")) hidden.SetValue("Attributes", 3, RegistryValueKind.DWord);
        using (var shown = Registry.LocalMachine.CreateSubKey(group + @"\shown")) shown.SetValue("Attributes", 0, RegistryValueKind.DWord);
        int Attributes(string setting)
        {
            using var key = Registry.LocalMachine.OpenSubKey(group + "\\" + setting);
            return (int)key!.GetValue("Attributes")!;
        }
        try
        {
            // Counted as at least one, since other hidden settings on the machine count too.
            Assert.True(HiddenPowerSettings.HiddenCount() >= 1);
            Assert.True(HiddenPowerSettings.Unhide(backup) >= 1);
            // Unhide clears the lowest bit: 3 becomes 2, and 0 is left alone.
            Assert.Equal(2, Attributes("hidden"));
            Assert.Equal(0, Attributes("shown"));

            // A second run finds nothing of ours hidden and keeps the first backup's value.
            HiddenPowerSettings.Unhide(backup);

            // Restore writes 3 back from the backup and then deletes the file.
            Assert.True(HiddenPowerSettings.Restore(backup) >= 1);
            Assert.Equal(3, Attributes("hidden"));
            Assert.Equal(0, Attributes("shown"));
            Assert.False(File.Exists(backup));
            // With no backup file left, Restore returns 0.
            Assert.Equal(0, HiddenPowerSettings.Restore(backup));
        }
        finally
        {
            // With false, a group that was never created raises no error.
            Registry.LocalMachine.DeleteSubKeyTree(group, false);
            File.Delete(backup);
        }
    }
}
