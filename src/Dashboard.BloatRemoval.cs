using Microsoft.Win32;

namespace SelteVik;

internal sealed partial class Dashboard : Form
{
    private sealed partial class BloatRemoval
    {
        internal async Task RemoveOldBloat()
        {
            remove.Enabled = false;
            owner.bloatStatus.Text = L.F("Membuang {0}…", app.Item2);
            try
            {
                // PowerShell single-quoted strings escape a quote by doubling it, so a package
                // name containing ' stays one literal. The call blocks up to 120000 ms, so it runs
                // off the UI thread.
                await Task.Run(() => Shell.Run(Shell.PowerShell(AppxScript("Get-AppxPackage -Name '" + app.Item1.Replace("'", "''") + "' | Remove-AppxPackage")), true, 120000));
                installed.Remove(app.Item1);
                owner.ShowBloat(installed);
                owner.bloatStatus.Text = L.F("{0} dibuang.", app.Item2);
            }
            catch (Exception exception)
            {
                owner.bloatStatus.Text = exception.Message;
                // The button is re-enabled only on failure, so a removed app cannot be removed
                // twice.
                remove.Enabled = true;
            }
        }
    }
}
