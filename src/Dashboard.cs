/*
 * Builds the devices page. It holds the display card, a per-PCI-device interrupt list with
 * priority, core and MSI controls, toggles for rarely used virtual devices, a ghost-device scan
 * with removal, and a scan with deletion of old driver-store packages. Scans run on thread-pool
 * threads and store their results in the ghosts and oldDrivers fields, which the removal and
 * delete handlers then read. Destructive actions ask for confirmation first, then pass the premium
 * check, then hold the working counter until they finish. The interrupt and unneeded-device lists
 * load only once the page is shown.
 */
namespace SelteVik;

partial class Dashboard
{
    private Control BuildDevices()
    {
        var (page, content) = UI.Page();
        content.Controls.Add(BuildDisplayCard());

        var card = UI.Card("Interrupt, Prioriti & Mod MSI",
            "Tetapkan prioriti interrupt dan teras CPU yang mengendalikan GPU, kad rangkaian dan USB. Mod MSI (Message Signaled Interrupts) mengurangkan latensi berbanding interrupt talian lama. Togol MSI hanya dipaparkan untuk peranti yang menyokongnya. Perlu mulakan semula PC.", "\uE950");
        var refresh = UI.Button("Muat semula");
        // Re-reads every PCI device and rebuilds the whole interrupt list.
        refresh.Click += (_, _) => LoadIrq();
        card.Controls.Add(UI.Row(refresh, Shortcut("Device Manager", "devmgmt.msc")));
        card.Controls.Add(UI.Label("Kawalan setiap peranti: Prioriti · Teras CPU · MSI", 9f, Theme.Muted, italic: true));
        card.Controls.Add(irqStatus);
        card.Controls.Add(irqList);
        content.Controls.Add(card);

        var unneededCard = UI.Card("Peranti Sistem Tidak Diperlukan",
            "Peranti maya yang jarang digunakan tetapi tetap dimuatkan dan boleh menjana interrupt. Matikan yang anda tidak perlukan. Boleh dihidupkan semula di sini atau dalam Device Manager.", "\uE772");
        unneededCard.Controls.Add(unneededStatus);
        unneededCard.Controls.Add(unneededList);
        content.Controls.Add(unneededCard);

        var ghostCard = UI.Card("Peranti Hantu",
            "Peranti yang pernah dipasang tetapi tidak lagi bersambung (USB lama, monitor lama, pemacu lama). Membuangnya mengemaskan pendaftaran peranti. Windows memasang semula peranti itu secara automatik jika ia disambung semula.", "\uE74D");
        var scanGhost = UI.Button("Imbas peranti hantu");
        var removeGhost = UI.Button("Buang semua", false, Theme.Danger);
        // Stays disabled until a scan finds at least one ghost device.
        removeGhost.Enabled = false;
        scanGhost.Click += async (_, _) =>
        {
            scanGhost.Enabled = false;
            ghostStatus.Text = L.T("Mengimbas…");
            try
            {
                ghosts = await Task.Run(DeviceTools.GhostDevices);
                // Groups the ghost devices by class, with a fallback label for an empty class, and
                // keeps the 8 largest groups. For example, 12 devices in one class and 5 in
                // another give "X 12 · Y 5".
                var groups = ghosts.GroupBy(g => g.Class.Length > 0 ? g.Class : L.T("Lain-lain"))
                    .OrderByDescending(g => g.Count()).Take(8)
                    .Select(g => $"{g.Key} {g.Count()}");
                ghostStatus.Text = ghosts.Count == 0 ? L.T("Tiada peranti hantu.")
                    : L.F("{0} peranti hantu: {1}", ghosts.Count, string.Join(" · ", groups));
                removeGhost.Enabled = ghosts.Count > 0;
            }
            catch (Exception ex) { ghostStatus.Text = ex.Message; }
            finally { scanGhost.Enabled = true; }
        };
        removeGhost.Click += async (_, _) =>
        {
            // Confirmation comes before the premium check, so declining never triggers that check.
            if (MessageBox.Show(this, L.F("Buang {0} peranti yang tidak bersambung?\nPeranti akan dipasang semula secara automatik jika disambung semula.", ghosts.Count), L.T("Peranti Hantu"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            if (!await VerifyPremiumAsync()) return;
            removeGhost.Enabled = false;
            working++;
            ghostStatus.Text = L.T("Membuang…");
            // Captures the current list so that a rescan replacing ghosts during removal cannot
            // change what is removed or counted.
            var list = ghosts;
            try
            {
                var removed = await Task.Run(() => DeviceTools.RemoveDevices(list));
                // RemoveDevices returns how many were actually removed, which can be fewer than
                // the list holds.
                ghostStatus.Text = L.F("{0} daripada {1} peranti hantu dibuang.", removed, list.Count);
                // After a successful removal the list is emptied and the button stays disabled
                // until the next scan; only a failure re-enables it.
                ghosts = [];
            }
            catch (Exception ex) { ghostStatus.Text = ex.Message; removeGhost.Enabled = true; }
            finally { working--; }
        };
        ghostCard.Controls.Add(UI.Row(scanGhost, removeGhost));
        ghostCard.Controls.Add(ghostStatus);
        content.Controls.Add(ghostCard);

        var driverCard = UI.Card("Pemacu Lama (Driver Store)",
            "Setiap kemas kini pemacu GPU, audio dan chipset meninggalkan salinan lama dalam Driver Store, kadangkala beberapa GB. SelteVik hanya memadam versi lama; versi terbaru dan pemacu yang masih digunakan oleh peranti tidak disentuh.", "\uEDA2");
        var scanDrivers = UI.Button("Imbas pemacu lama");
        var deleteDrivers = UI.Button("Padam versi lama", false, Theme.Danger);
        deleteDrivers.Enabled = false;
        scanDrivers.Click += async (_, _) =>
        {
            scanDrivers.Enabled = false;
            driverStatus.Text = L.T("Mengimbas Driver Store… (boleh mengambil masa hingga seminit)");
            try
            {
                oldDrivers = await Task.Run(DeviceTools.OldDrivers);
                driverStatus.Text = oldDrivers.Count == 0 ? L.T("Tiada versi pemacu lama.")
                    : L.F("{0} versi lama · {1} boleh dikosongkan.", oldDrivers.Count, Cleaner.Size(oldDrivers.Sum(d => d.Bytes)));
                // Only the first 25 packages are listed, while the status counts all of them.
                Fill(driverList, oldDrivers.Take(25).Select(d => ListRow(
                    $"{d.Provider} · {Path.GetFileName(d.Original)}",
                    L.F("{0} · versi {1} · {2:dd/MM/yyyy} · {3} · {4}", d.Class, d.Version, d.Date, d.Inf, Cleaner.Size(d.Bytes)))));
                deleteDrivers.Enabled = oldDrivers.Count > 0;
            }
            catch (Exception ex) { driverStatus.Text = ex.Message; }
            finally { scanDrivers.Enabled = true; }
        };
        deleteDrivers.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, L.F("Padam {0} pakej pemacu versi lama?\nPakej yang masih digunakan oleh peranti akan dilangkau secara automatik. Anda tidak boleh kembali (rollback) ke versi yang dipadam.", oldDrivers.Count), L.T("Pemacu Lama"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            if (!await VerifyPremiumAsync()) return;
            deleteDrivers.Enabled = false;
            working++;
            driverStatus.Text = L.T("Memadam…");
            // Snapshot of the scan result, for the same reason as the ghost list above.
            var list = oldDrivers;
            try
            {
                var (removed, bytes) = await Task.Run(() => DeviceTools.DeleteDrivers(list));
                // Packages not deleted are reported as skipped. For example, 10 selected with 7
                // deleted adds a note that 3 were skipped.
                driverStatus.Text = L.F("{0} pakej dipadam, {1} dikosongkan.", removed, Cleaner.Size(bytes)) + (removed < list.Count ? " " + L.F("{0} masih digunakan dan dilangkau.", list.Count - removed) : "");
                // Called with no rows after deleting, since the scanned listing no longer matches
                // the driver store.
                Fill(driverList);
                oldDrivers = [];
            }
            catch (Exception ex) { driverStatus.Text = ex.Message; }
            finally { working--; }
        };
        driverCard.Controls.Add(UI.Row(scanDrivers, deleteDrivers));
        driverCard.Controls.Add(driverStatus);
        driverCard.Controls.Add(driverList);
        content.Controls.Add(driverCard);

        // Load the interrupt and unneeded-device lists the first time the page becomes visible.
        var loaded = false;
        page.VisibleChanged += (_, _) =>
        {
            if (!page.Visible || loaded) return;
            // Set before loading, so later visibility changes never reload the lists; the refresh
            // button reloads the interrupt list on demand.
            loaded = true;
            LoadIrq();
            LoadUnneeded();
        };
        return page;
    }

    /// <summary>
    /// Reads each PCI device's MSI state and its interrupt priority and core in one pass on a
    /// thread-pool thread, then builds one row of controls per device.
    /// </summary>
    private async void LoadIrq()
    {
        irqStatus.Text = L.T("Membaca peranti…");
        List<(PciDevice Device, bool? Msi, int Vector, int Cpu)> entries;
        try
        {
            // Each tuple holds the device, its MSI state (null when unavailable), its priority
            // value and its assigned CPU.
            entries = await Task.Run(() => DeviceTools.PciDevices()
                .Select(d => { var (v, c) = DeviceTools.Affinity(d); return (d, DeviceTools.MsiEnabled(d), v, c); })
                .ToList());
        }
        catch (Exception ex) { irqStatus.Text = ex.Message; return; }
        // Index 0 means the default and index i+1 means core i, capped at 64 cores. For example, 8
        // logical processors give 9 entries.
        var cores = new[] { L.T("Teras: lalai") }
            .Concat(Enumerable.Range(0, Math.Min(Environment.ProcessorCount, 64)).Select(i => L.F("Teras {0}", i))).ToArray();
        irqStatus.Text = L.F("{0} peranti PCI.", entries.Count);
        Fill(irqList, entries.Select(entry =>
        {
            var (d, msi, vector, cpu) = entry;
            // The priority value is clamped into 0 to 10 before it is used as an index, so -1
            // becomes 0 and 15 becomes 10.
            var priority = new PriorityCombo { Width = 150, SelectedIndex = Math.Clamp(vector, 0, 10), AccessibleName = d.Name };
            var core = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130, Font = new Font("Segoe UI", 9.25f), AccessibleName = d.Name };
            core.Items.AddRange(cores);
            // Maps the stored CPU to a list index: -1 gives 0 (default), 3 gives 4, and a core
            // beyond the list also falls back to the default.
            core.SelectedIndex = cpu < 0 || cpu + 1 >= core.Items.Count ? 0 : cpu + 1;
            var apply = new Button { Text = L.T("Tetapkan"), Width = 92, AccessibilityObject = { Name = L.F("Guna tetapan untuk {0}", d.Name) } };
            apply.Click += async (_, _) =>
            {
                if (!await VerifyPremiumAsync()) return;
                apply.Enabled = false;
                working++;
                try
                {
                    // The reverse mapping: index 0 gives -1 (default) and index 4 gives core 3.
                    var selected = core.SelectedIndex <= 0 ? -1 : core.SelectedIndex - 1;
                    await Task.Run(() =>
                    {
                        DeviceTools.SetAffinity(d, priority.Value(), selected);
                    });
                    // msi is the state read when the list was loaded, not any later change made
                    // with the switch.
                    irqStatus.Text = msi == true
                        ? L.F("Prioriti dan teras {0} ditetapkan. Mulakan semula untuk kesan MSI penuh.", d.Name)
                        : L.F("Prioriti dan teras {0} ditetapkan. Mulakan semula supaya mula berkuat kuasa.", d.Name);
                }
                catch (Exception ex) { irqStatus.Text = d.Name + ": " + ex.Message; }
                finally { working--; apply.Enabled = true; }
            };
            // The duplicate button follows the same pattern as apply: premium check, disabled
            // button and working counter while DeviceTools.Duplicate runs off the UI thread.
            var duplicate = new Button { Text = L.T("Duplikasi"), Width = 96, AccessibilityObject = { Name = L.F("Duplikasi {0}", d.Name) } };
            duplicate.Click += async (_, _) =>
            {
                if (!await VerifyPremiumAsync()) return;
                duplicate.Enabled = false;
                working++;
                try
                {
                    await Task.Run(() => DeviceTools.Duplicate(d));
                    irqStatus.Text = L.F("{0} diduplikasi. Salinan mendaftar interrupt bebasnya sendiri. Mulakan semula untuk berkuat kuasa.", d.Name);
                }
                catch (Exception ex) { irqStatus.Text = d.Name + ": " + ex.Message; }
                finally { working--; duplicate.Enabled = true; }
            };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
            UI.LabelledControl(flow, "Prioriti", priority, 170);
            UI.LabelledControl(flow, "Teras", core, 150);
            flow.Controls.Add(apply);
            flow.Controls.Add(duplicate);
            // The MSI switch shows only for devices whose MSI can be read, as the card says.
            if (msi != null)
            {
                var msiSwitch = new ToggleSwitch { On = msi.Value, AccessibleName = L.F("Mod MSI {0}", d.Name) };
                msiSwitch.Click += async (_, _) =>
                {
                    if (!await VerifyPremiumAsync()) return;
                    // The target state is the opposite of the current one. On is only updated
                    // after SetMsi succeeds, so a failure leaves the switch showing the old state.
                    var on = !msiSwitch.On;
                    msiSwitch.Enabled = false;
                    working++;
                    try
                    {
                        await Task.Run(() => DeviceTools.SetMsi(d, on));
                        msiSwitch.On = on;
                        irqStatus.Text = L.F("Mod MSI {0} ditetapkan. Mulakan semula supaya mula berkuat kuasa.", d.Name);
                    }
                    catch (Exception ex) { irqStatus.Text = d.Name + ": " + ex.Message; }
                    finally { working--; msiSwitch.Enabled = true; }
                };
                flow.Controls.Add(msiSwitch);
            }
            // The subtitle shows the MSI state read at load time followed by the device's instance
            // value.
            var sub = (msi == null ? L.T("MSI tidak tersedia") : msi.Value ? "MSI: " + L.T("Hidup") : "MSI: " + L.T("Mati")) + "  ·  " + d.Instance;
            return ListRow(d.Name, sub, flow);
        }));
    }

    /// <summary>
    /// Lists the rarely used virtual devices found on this PC, each with an enable toggle and the
    /// reason text kept for it in DeviceTools.Unneeded.
    /// </summary>
    private async void LoadUnneeded()
    {
        unneededStatus.Text = L.T("Membaca peranti…");
        List<PnpEntry> devices;
        try { devices = await Task.Run(DeviceTools.UnneededDevices); }
        catch (Exception ex) { unneededStatus.Text = ex.Message; return; }
        unneededStatus.Text = devices.Count == 0
            ? L.T("Tiada peranti dalam senarai ini pada PC anda.")
            : L.T("Hidup = peranti aktif. Matikan untuk melumpuhkannya.");
        Fill(unneededList, devices.Select(device =>
        {
            // The reason is matched by device name, and an empty note is used when Why is null.
            var note = L.T(DeviceTools.Unneeded.FirstOrDefault(u => u.Name == device.Name).Why ?? "");
            var toggle = new ToggleSwitch { On = device.Enabled, AccessibleName = device.Name };
            toggle.Click += async (_, _) =>
            {
                if (!await VerifyPremiumAsync()) return;
                // As with MSI, the toggle only changes after SetEnabled succeeds; this handler
                // does not touch the working counter.
                var enable = !toggle.On;
                toggle.Enabled = false;
                try
                {
                    await Task.Run(() => DeviceTools.SetEnabled(device, enable));
                    toggle.On = enable;
                    unneededStatus.Text = enable ? L.F("{0} dihidupkan.", device.Name) : L.F("{0} dimatikan.", device.Name);
                }
                catch (Exception ex) { unneededStatus.Text = device.Name + ": " + ex.Message; }
                finally { toggle.Enabled = true; }
            };
            return ListRow(device.Name, note, toggle);
        }));
    }
}
