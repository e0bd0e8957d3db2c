/*
 * Removes one installed app package by piping it from Get-AppxPackage into Remove-AppxPackage on a
 * worker thread, then redraws the bloat list without it. On success the remove button stays
 * disabled; it is re-enabled only when removal fails.
 */
using Microsoft.Win32;

namespace SelteVik;

internal sealed partial class Dashboard : Form
{
    private sealed partial class BloatRemoval
    {
        internal async Task Run()
        {
            remove.Enabled = false;
            owner.bloatStatus.Text = L.F("Membuang {0}…", app.Label);
            try
            {
                // Single quotes in the package name are doubled so the name stays inside the
                // single-quoted PowerShell literal, e.g. a'b becomes 'a''b'.
                await Task.Run(() => Shell.Run(Shell.PowerShell(QuietUtf8Script("Get-AppxPackage -Name '" + app.PackageName.Replace("'", "''") + "' | Remove-AppxPackage")), true, 120000));
                installed.Remove(app.PackageName);
                owner.ShowBloat(installed);
                owner.bloatStatus.Text = L.F("{0} dibuang.", app.Label);
            }
            catch (Exception exception)
            {
                owner.bloatStatus.Text = exception.Message;
                remove.Enabled = true;
            }
        }
    }
}
