/*
 * Button handlers for the power-plan transfer page. Two handlers install a named plan through the
 * owner, with a flag that differs between them. Two others import or delete the four default
 * Windows schemes, and two more import or export a .pow file. Import and both default-plan
 * handlers pass a progress text, a work delegate and a done text to owner.PowerAction. Export runs
 * its own worker task and reports into transferStatus, holding the owner's working counter up for
 * its duration.
 */
namespace SelteVik;

internal sealed partial class Dashboard
{
    private sealed partial class TransferPage
    {
        public Dashboard owner = null!;
        public Button importFile = null!;
        public Label transferStatus = null!;
        public Button exportFile = null!;

        internal async void desktopButton_Click(object? sender, EventArgs e)
        {
            await owner.InstallPlan("SelteVik Desktop", false);
        }

        internal async void laptopButton_Click(object? sender, EventArgs e)
        {
            await owner.InstallPlan("SelteVik Laptop", true);
        }

        internal async void importDefaultsButton_Click(object? sender, EventArgs e)
        {
            await owner.PowerAction(L.T("Mengimport pelan lalai…"), () =>
            {
                foreach (Tuple<string, string> item in new[]
                {
                    Tuple.Create(BalancedPlan, "Balanced"), Tuple.Create(HighPlan, "High performance"),
                    Tuple.Create(SaverPlan, "Power saver"), Tuple.Create(UltimatePlan, "Ultimate Performance")
                })
                {
                    // A duplicate that fails is ignored, so one unavailable default scheme does
                    // not stop the rest from being imported.
                    try { PowerSession.RunPowerCfg("/duplicatescheme", item.Item1); }
                    catch { }
                }
            }, L.T("Pelan lalai Windows diimport."));
        }

        internal async void removeDefaultsButton_Click(object? sender, EventArgs e)
        {
            if (MessageBox.Show(owner, L.T("Padam pelan Balanced, High performance, Power saver dan Ultimate asal Windows?\nPelan yang sedang aktif tidak akan dipadam. Anda boleh import semula pada bila-bila masa."), L.T("Pelan Kuasa"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            await owner.PowerAction(L.T("Memadam pelan lalai…"), () =>
            {
                // The active plan is read once before the loop. A default plan is skipped only
                // when its constant text equals this string exactly.
                string active = owner.session.Active().Plan.ToString();
                foreach (string guid in new[] { BalancedPlan, HighPlan, SaverPlan, UltimatePlan })
                {
                    if (guid == active)
                    {
                        continue;
                    }
                    // A failed delete is swallowed so the remaining plans are still tried.
                    try { PowerSession.RunPowerCfg("/delete", guid); }
                    catch { }
                }
            }, L.T("Pelan lalai dipadam (kecuali yang aktif)."));
        }

        internal async void importButton_Click(object? sender, EventArgs e)
        {
            using OpenFileDialog dialog = new() { Filter = L.T("Pelan Kuasa Windows (*.pow)|*.pow") };
            if (dialog.ShowDialog(owner) != DialogResult.OK)
            {
                return;
            }
            string file = dialog.FileName;
            // The button is disabled while the import runs, and the finally block re-enables it
            // even if PowerAction throws.
            importFile.Enabled = false;
            try
            {
                await owner.PowerAction(L.T("Mengimport fail pelan kuasa…"), () => PowerSession.RunPowerCfg("/import", file), L.T("Pelan diimport. Pilih Jadikan Aktif untuk menggunakannya."), transferStatus);
            }
            finally
            {
                importFile.Enabled = true;
            }
        }

        internal async void exportButton_Click(object? sender, EventArgs e)
        {
            using SaveFileDialog dialog = new()
            {
                Filter = L.T("Pelan Kuasa Windows (*.pow)|*.pow"),
                DefaultExt = "pow",
                FileName = "pelan-kuasa.pow",
            };
            // Because of short-circuiting, the premium check runs only after the user picked a
            // file, so cancelling the dialog never triggers it.
            if (dialog.ShowDialog(owner) != DialogResult.OK || !await owner.VerifyPremiumAsync())
            {
                return;
            }
            string file = dialog.FileName;
            exportFile.Enabled = false;
            // The working counter goes up here and down in finally, so it stays balanced when the
            // export throws.
            owner.working++;
            transferStatus.Text = L.T("Mengeksport pelan aktif…");
            try
            {
                // The export runs on the thread pool. Any exception surfaces as its message in
                // transferStatus rather than escaping the async void handler.
                await Task.Run(() => owner.ExportActivePowerPlan(file));
                transferStatus.Text = L.F("Pelan aktif disimpan ke {0}.", Path.GetFileName(file));
            }
            catch (Exception exception)
            {
                transferStatus.Text = exception.Message;
            }
            finally
            {
                owner.working--;
                exportFile.Enabled = true;
            }
        }
    }
}
