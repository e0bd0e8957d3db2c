using System.Text.Json;
using Microsoft.Win32;

namespace SelteVik;

/// <summary>
/// Perkakasan: interrupt MSI dan pertalian terasnya, peranti Plug and Play yang tidak
/// diperlukan dan yang hilang, serta pakej pemacu lama.
/// </summary>
internal sealed record PnpEntry(string Name, string Class, string Id, bool Enabled);

/// <summary>A PCI device; Key is its interrupt settings key under HKLM, where Windows keeps
/// the MSI and affinity policies.</summary>
internal sealed record PciDevice(string Name, string Class, string Id)
{
    public string Instance => Id[(Id.LastIndexOf('\\') + 1)..];

    public string Key => $@"SYSTEM\CurrentControlSet\Enum\{Id}\Device Parameters\Interrupt Management";
}

internal sealed record DriverPackage(string Inf, string Original, string Provider,
    string Class, Version Version, DateTime Date, long Bytes);

internal static class DeviceTools
{
    // Jalankan skrip PowerShell dan pulangkan keluarannya sebagai senarai elemen JSON,
    // selepas `ConvertTo-Json -Compress`.
    internal static List<JsonElement> Json(string script, int timeoutMs = 120_000)
    {
        var raw = Shell.Run(Shell.PowerShell(
            "[Console]::OutputEncoding=[Text.Encoding]::UTF8; " + script + " | ConvertTo-Json -Compress -Depth 3"),
            timeoutMs: timeoutMs).Trim();
        // Empty output means the pipeline matched nothing, and `JsonDocument.Parse` would throw on
        // it.
        if (raw.Length == 0) return [];

        using var doc = JsonDocument.Parse(raw);
        // ConvertTo-Json emits a bare object instead of an array when the pipeline yields one
        // item, so both shapes are normalised to a list.
        return doc.RootElement.ValueKind == JsonValueKind.Array
            ? [.. doc.RootElement.EnumerateArray().Select(e => e.Clone())] // Clone: rantaian JsonDocument dibuang bersama dokumen
            : new List<JsonElement> { doc.RootElement.Clone() };
    }

    internal static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()! : "";

    // ---------------- PCI & IRQ ----------------

    public static List<PciDevice> PciDevices()
    {
        // Hanya kelas yang masuk akal bagi penalaan sistem permainan
        // — elakkan membanjiri senarai dengan entri yang tiada siapa perlu.
        return Json("Get-PnpDevice -PresentOnly | Where-Object { $_.InstanceId -like 'PCI\\*' -and $_.Class -in 'Display','Net','USB','MEDIA','SCSIAdapter','HDC' } | Select-Object FriendlyName,Class,InstanceId")
            .Select(e => new PciDevice(Text(e, "FriendlyName"), Text(e, "Class"), Text(e, "InstanceId")))
            .Where(d => d.Id.Length > 0)
            .OrderBy(d => ClassOrder(d.Class)).ThenBy(d => d.Name)
            .ToList();
    }

    /// <summary>
    /// SCSIAdapter and HDC share rank 4 with any other class, and the ThenBy by name orders within
    /// it.
    /// </summary>
    private static int ClassOrder(string cls) => cls switch
    {
        "Display" => 0, "Net" => 1, "USB" => 2, "MEDIA" => 3, _ => 4
    };

    public static string ClassLabel(string cls) => cls switch
    {
        "Display" => "GPU",
        "Net" => "Rangkaian",
        "USB" => "Pengawal USB",
        "MEDIA" => "Audio",
        "SCSIAdapter" or "HDC" => "Storan",
        _ => cls
    };

    /// <summary>True/False daripada MessageSignaledInterruptProperties; null jika peranti
    /// itu tidak mendedahkan pilihan MSI langsung.</summary>
    public static bool? MsiEnabled(PciDevice device)
    {
        using var key = Registry.LocalMachine.OpenSubKey(device.Key + @"\MessageSignaledInterruptProperties");
        // A present key without an int MSISupported value reads as false, not null. Null means
        // only that the subkey itself is absent.
        return key is null ? null : key.GetValue("MSISupported") is int v && v == 1;
    }

    public static void SetMsi(PciDevice device, bool on)
    {
        using var key = Registry.LocalMachine.OpenSubKey(device.Key + @"\MessageSignaledInterruptProperties", true)
            ?? throw new InvalidOperationException(L.T("Peranti ini tidak menyokong mod MSI."));
        key.SetValue("MSISupported", on ? 1 : 0, RegistryValueKind.DWord);
    }

    /// <summary>Affinity dikendalikan menerusi "Affinity Policy".</summary>
    public static (int priority, int core) Affinity(PciDevice device)
    {
        using var key = Registry.LocalMachine.OpenSubKey(device.Key + @"\Affinity Policy");
        var priority = key?.GetValue("DevicePriority") is int p ? p : 0;
        var core = -1; // -1 = biar sistem tentukan
        if (key?.GetValue("DevicePolicy") is int policy && policy == 4 &&
            key.GetValue("AssignmentSetOverride") is byte[] mask)
        {
            // Mask dipadankan kepada 8 bait dan dibaca terus sebagai ulong.
            var padded = mask.Concat(new byte[8]).Take(8).ToArray();
            var bits = BitConverter.ToUInt64(padded, 0);
            // A mask only maps to a core when exactly one bit is set, because `bits & (bits - 1)`
            // clears the lowest set bit. For example, a mask of 0x04 gives core 2, while 0x06 (two
            // cores) or 0 keeps -1, so such a policy is shown as "system decides".
            if (bits != 0 && (bits & (bits - 1)) == 0) // tepat satu bit = satu teras
                core = System.Numerics.BitOperations.TrailingZeroCount(bits);
        }
        return (priority, core);
    }

    public static void SetAffinity(PciDevice device, int priority, int core)
    {
        using var key = Registry.LocalMachine.CreateSubKey(device.Key + @"\Affinity Policy", true);
        // Priority 0 removes the value rather than writing 0, and `Affinity` reads a missing value
        // as 0, so the round trip is stable.
        if (priority == 0) key.DeleteValue("DevicePriority", false);
        else key.SetValue("DevicePriority", priority, RegistryValueKind.DWord);

        // Deleting both values is what makes `Affinity` report -1 again.
        if (core < 0)
        {
            key.DeleteValue("DevicePolicy", false);
            key.DeleteValue("AssignmentSetOverride", false);
        }
        else
        {
            key.SetValue("DevicePolicy", 4, RegistryValueKind.DWord); // IrqPolicySpecifiedProcessors
            // `core` must be 0–63. C# masks a ulong shift count to 6 bits, so core 64 would become
            // bit 0. Core 3 gives 1UL<<3 = 8, written little-endian as 08 00 00 00 00 00 00 00,
            // which `Affinity` reads back as 3.
            key.SetValue("AssignmentSetOverride", BitConverter.GetBytes(1UL << core), RegistryValueKind.Binary);
        }
    }

    /// <summary>
    /// Windows enumerates each physical PCI function once and offers no way to add a copy with
    /// an interrupt of its own, so the button's request is refused with that reason.
    /// </summary>
    public static void Duplicate(PciDevice device)
        => throw new NotSupportedException(L.T("Windows tidak menyokong penduaan peranti PCI. Gunakan Prioriti dan Teras untuk interrupt peranti ini."));

    // ---------------- Peranti integrasi ----------------

    // Senarai sengaja pendek dan konservatif.
    public static readonly (string Name, string Why)[] Unneeded =
    [
        ("Microsoft Kernel Debug Network Adapter", "Hanya untuk penyahpepijat kernel. Tidak digunakan oleh pengguna biasa."),
        ("Remote Desktop Device Redirector Bus", "Mengalihkan peranti melalui Remote Desktop. Matikan jika tidak guna RDP."),
        ("System Speaker", "Pembesar suara bip papan induk."),
        ("UMBus Root Bus Enumerator", "Bas mod pengguna untuk sesetengah sensor dan peranti maya."),
        ("Composite Bus Enumerator", "Digunakan oleh sesetengah adapter Xbox Wireless dan Miracast."),
        ("NDIS Virtual Network Adapter Enumerator", "Adapter rangkaian maya (Hyper-V, sesetengah VPN)."),
        ("Microsoft Virtual Drive Enumerator", "Diperlukan untuk membuka fail ISO dan VHD. Jangan matikan jika anda membukanya.")
    ];

    public static List<PnpEntry> UnneededDevices()
    {
        // Each name is wrapped in single quotes inside the script, so entries in `Unneeded` must
        // not contain a single quote.
        var names = string.Join(",", Unneeded.Select(u => $"'{u.Name}'"));
        return Json("Get-PnpDevice -PresentOnly | Where-Object { $_.FriendlyName -in @(" + names +
                                   ") } | Select-Object FriendlyName,Class,InstanceId,Status")
            .Select(e => new PnpEntry(Text(e, "FriendlyName"), Text(e, "Class"), Text(e, "InstanceId"),
                                       Text(e, "Status") == "OK"))
            .ToList();
    }

    public static void SetEnabled(PnpEntry device, bool enabled)
        => Shell.Run(["pnputil.exe", enabled ? "/enable-device" : "/disable-device", device.Id], timeoutMs: 120_000);

    public static List<PnpEntry> GhostDevices()
        => Json("Get-PnpDevice | Where-Object { -not $_.Present } | Select-Object FriendlyName,Class,InstanceId")
            .Select(e => new PnpEntry(Text(e, "FriendlyName"), Text(e, "Class"), Text(e, "InstanceId"), false))
            .Where(d => d.Id.Length > 0)
            .ToList();

    public static int RemoveDevices(IEnumerable<PnpEntry> devices)
    {
        var removed = 0;
        foreach (var d in devices)
        {
            // The count includes only devices whose pnputil call did not throw. A failure on one
            // device does not stop the rest.
            try { Shell.Run(["pnputil.exe", "/remove-device", d.Id], timeoutMs: 30_000); removed++; }
            catch { /* bukan kritikal */ }
        }
        return removed;
    }

    // ---------------- Pemacu lama ----------------

    public static List<DriverPackage> OldDrivers()
    {
        // Bagi setiap kumpulan pakej (nama fail asal + pembekal), yang terbaharu dikekalkan
        // dan selebihnya disenaraikan, yang paling besar dahulu.
        var items = Json("Get-WindowsDriver -Online | Select-Object Driver,OriginalFileName,ProviderName,ClassName,@{n='Version';e={$_.Version.ToString()}},@{n='Date';e={$_.Date.ToString('o')}}", 300_000)
            .Select(e =>
            {
                string original = Text(e, "OriginalFileName");
                return new DriverPackage(
                    Text(e, "Driver"), original,
                    Text(e, "ProviderName"), Text(e, "ClassName"),
                    Version.TryParse(Text(e, "Version"), out var v) ? v : new Version(0, 0),
                    DateTime.TryParse(Text(e, "Date"), out var d) ? d : DateTime.MinValue,
                    FolderSize(Path.GetDirectoryName(original)));
            })
            .Where(p => p.Inf.Length > 0 && p.Original.Length > 0);

        return items
            .GroupBy(p => (Path.GetFileName(p.Original).ToLowerInvariant(), p.Provider.ToLowerInvariant()))
            .SelectMany(group => group.OrderByDescending(p => p.Version).ThenByDescending(p => p.Date).Skip(1))
            .OrderByDescending(p => p.Bytes)
            .ToList();
    }

    /// <summary>Saiz folder pakej di Driver Store. Folder yang sudah tiada dikira sifar,
    /// bukan ralat.</summary>
    private static long FolderSize(string? folder)
    {
        try
        {
            if (folder is null || !Directory.Exists(folder)) return 0;
            return new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(f => f.Length);
        }
        catch
        {
            return 0;
        }
    }

    public static (int removed, long bytes) DeleteDrivers(IEnumerable<DriverPackage> packages)
    {
        int removed = 0;
        long bytes = 0;
        foreach (var package in packages)
        {
            try
            {
                // pnputil tanpa /force: pakej yang masih dipakai memang tidak akan
                // dipadam, dan penolakannya yang adalah perlindungan itu sendiri.
                Shell.Run(["pnputil.exe", "/delete-driver", package.Inf], timeoutMs: 60_000);
                removed++;
                // The freed size is the folder size measured when the list was built, not
                // re-measured after deletion.
                bytes += package.Bytes;
            }
            catch
            {
                // tertolak (pakej masih dipakai) — bukan ralat, dibiarkan begitu
            }
        }
        return (removed, bytes);
    }
}
