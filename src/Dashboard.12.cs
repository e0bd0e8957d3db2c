using Microsoft.Win32;

namespace SelteVik;

internal sealed partial class Dashboard : Form
{
    private sealed partial class BloatRemoval
    {
        internal async void RemoveOldBloat()
        {
            remove.Enabled = false;
            als.alq.bloatStatus.Text = L.F("Membuang {0}…", app.Item2);
            try
            {
                // PowerShell single-quoted strings escape a quote by doubling it, so a package
                // name containing ' stays one literal. The call blocks up to 120000 ms, so it runs
                // off the UI thread.
                await Task.Run(() => Shell.Run(Shell.PowerShell(AppxScript("Get-AppxPackage -Name '" + app.Item1.Replace("'", "''") + "' | Remove-AppxPackage")), true, 120000));
                als.installed.Remove(app.Item1);
                als.alq.ShowBloat(als.installed);
                als.alq.bloatStatus.Text = L.F("{0} dibuang.", app.Item2);
            }
            catch (Exception exception)
            {
                als.alq.bloatStatus.Text = exception.Message;
                // The button is re-enabled only on failure, so a removed app cannot be removed
                // twice.
                remove.Enabled = true;
            }
        }
    }
}
