using System.Text.Json;
using Microsoft.Win32;

namespace SelteVik;

/// <summary>One check of the BIOS page. Ok is null when Windows can't tell; BiosFix names the
/// BIOS setting (a BiosGuide title) that lifts a failed check.</summary>
internal sealed record HardwareCheck(string Title, string Detail, bool? Ok, string? BiosFix);

/// <summary>The BIOS facts Windows reports, and checks for the BIOS settings that hold a PC back.</summary>
internal static class HardwareChecks
{
    // Facts from WMI in one pass; each one is null where this PC does not report it.
    private const string Facts = """
$m = @(Get-CimInstance Win32_PhysicalMemory)
$gpus = @(Get-CimInstance Win32_PnPEntity -Filter "PNPClass='Display'" | Where-Object { $_.DeviceID -like 'PCI\*' })
$bar = ($gpus | Get-CimAssociatedInstance -ResultClassName Win32_DeviceMemoryAddress | ForEach-Object { [double]($_.EndingAddress - $_.StartingAddress + 1) } | Measure-Object -Maximum).Maximum
$guard = Get-CimInstance -Namespace root\Microsoft\Windows\DeviceGuard -ClassName Win32_DeviceGuard -ErrorAction SilentlyContinue
$cpu = Get-CimInstance Win32_PerfFormattedData_Counters_ProcessorInformation -Filter "Name='_Total'" -ErrorAction SilentlyContinue
[pscustomobject]@{
  RamType = if ($m) { [int]$m[0].SMBIOSMemoryType } else { $null }
  RamRated = ($m | Measure-Object Speed -Minimum).Minimum
  RamConfigured = ($m | Measure-Object ConfiguredClockSpeed -Minimum).Minimum
  Gpus = $gpus.Count
  LargestBar = $bar
  Vbs = $guard.VirtualizationBasedSecurityStatus
  PerformanceLimit = $cpu.PercentPerformanceLimit
  BiosDate = (Get-CimInstance Win32_BIOS).ReleaseDate.ToString('yyyy-MM-dd')
}
""";

    /// <summary>(label, value) pairs for the BIOS information card.</summary>
    public static List<(string Label, string Value)> BiosInfo()
    {
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        using var control = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control");
        using var secureBoot = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
        string Read(string name) => bios?.GetValue(name)?.ToString() ?? L.T("Tidak diketahui");
        return
        [
            ("Pengeluar BIOS", Read("BIOSVendor")),
            ("Versi BIOS", Read("BIOSVersion")),
            ("Tarikh BIOS", Read("BIOSReleaseDate")),
            ("Papan induk", Read("BaseBoardManufacturer") + " " + Read("BaseBoardProduct")),
            // PEFirmwareType: 1 legacy BIOS, 2 UEFI.
            ("Mod but", control?.GetValue("PEFirmwareType") switch { 2 => "UEFI", 1 => L.T("BIOS Legacy"), _ => L.T("Tidak diketahui") }),
            ("Secure Boot", secureBoot?.GetValue("UEFISecureBootEnabled") switch { 1 => L.T("Hidup"), 0 => L.T("Mati"), _ => L.T("Tidak disokong") }),
        ];
    }

    public static List<HardwareCheck> Run() => Judge(Shell.Run(Shell.PowerShell(Facts + " | ConvertTo-Json -Compress"), timeoutMs: 120_000), DateTime.Today);

    /// <summary>The rules over the facts the PowerShell script reports.</summary>
    internal static List<HardwareCheck> Judge(string json, DateTime today)
    {
        using var doc = JsonDocument.Parse(json);
        var facts = doc.RootElement;
        double? Number(string name) => facts.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

        var rated = Number("RamRated");
        var configured = Number("RamConfigured");
        // SMBIOS types 26 and 34 are DDR4 and DDR5; their slowest standard speeds are what a
        // board runs without XMP/EXPO.
        bool baseSpeed = (Number("RamType"), configured) is (26, <= 2400) or (34, <= 4800);
        var ram = configured is null || rated is null
            ? new HardwareCheck("Kelajuan RAM", L.T("Windows tidak melaporkan kelajuan RAM."), null, "XMP / DOCP / EXPO")
            : new HardwareCheck("Kelajuan RAM", configured < rated ? L.F("RAM berjalan pada {0} MT/s, di bawah kadarnya {1} MT/s.", configured, rated)
                    : baseSpeed ? L.F("RAM berjalan pada kelajuan asas {0} MT/s; XMP/EXPO mungkin mati.", configured)
                    : L.F("RAM berjalan pada {0} MT/s.", configured),
                configured >= rated && !baseSpeed, "XMP / DOCP / EXPO");

        // With Resizable BAR the GPU shows the CPU a window as large as its memory, instead of
        // the 256 MB of the old scheme.
        var bar = Number("LargestBar");
        var rebar = Number("Gpus") is null or 0 || bar is null
            ? new HardwareCheck("Resizable BAR", L.T("Tiada GPU PCI dikesan."), null, "Resizable BAR + Above 4G Decoding")
            : new HardwareCheck("Resizable BAR", L.F("Tetingkap memori GPU terbesar: {0}.", Cleaner.Size((long)bar)),
                bar > 256L * 1024 * 1024, "Resizable BAR + Above 4G Decoding");

        // Win32_DeviceGuard: 2 running, 1 enabled but not running, 0 off.
        var vbs = Number("Vbs") switch
        {
            null => new HardwareCheck("Keselamatan berasaskan virtualisasi (VBS)", L.T("Windows tidak melaporkan keadaan VBS."), null, null),
            2 => new HardwareCheck("Keselamatan berasaskan virtualisasi (VBS)", L.T("VBS sedang berjalan dan boleh mengurangkan FPS. Matikan Integriti memori dalam Keselamatan Windows › Pengasingan teras."), false, null),
            _ => new HardwareCheck("Keselamatan berasaskan virtualisasi (VBS)", L.T("VBS tidak berjalan."), true, null),
        };

        // Windows' "% Performance Limit": below 100 means firmware power or heat limits hold
        // the CPU back.
        var limit = Number("PerformanceLimit");
        var power = limit is null
            ? new HardwareCheck("Had kuasa CPU", L.T("Windows tidak melaporkan had prestasi CPU."), null, "Mod prestasi / Power Limit")
            : new HardwareCheck("Had kuasa CPU", L.F("CPU dibenarkan {0}% daripada prestasinya.", limit), limit >= 100, "Mod prestasi / Power Limit");

        var date = facts.TryGetProperty("BiosDate", out var d) && DateTime.TryParse(d.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : (DateTime?)null;
        var age = date is null
            ? new HardwareCheck("Umur BIOS", L.T("Tarikh BIOS tidak diketahui."), null, "Kemas kini BIOS")
            : new HardwareCheck("Umur BIOS", L.F("BIOS bertarikh {0:dd/MM/yyyy}.", date), date >= today.AddYears(-2), "Kemas kini BIOS");

        return [ram, rebar, vbs, power, age];
    }
}
