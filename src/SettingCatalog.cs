namespace SelteVik;

/// <summary>
/// The settings the tweak pages show, six pages of them. Each is built from the Ops in Op.cs, so
/// the engine can snapshot, apply and restore every one the same way.
/// </summary>
internal static class SettingCatalog
{
    /// <summary>
    /// Shared by the game priority and network throttling settings.
    /// </summary>
    private const string SystemProfile = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    /// <summary>
    /// Builds a fresh list on every call, in page order: Umum, Prestasi, CPU &amp; RAM, Rangkaian,
    /// GPU, Bahaya. The home score counts the settings tagged Recommended. Tags combine as flags,
    /// so a setting can be, for example, Recommended and Reboot at once.
    /// </summary>
    public static IReadOnlyList<Setting> All()
    {
        // Throws if two tweaks share an Id. FromTweak throws if an id used below is missing from
        // the catalogue.
        var tweaks = TweakSession.Catalog().ToDictionary(tweak => tweak.Id);
        // A Tweak restored without a snapshot goes back to Windows' own state: its Normal, or
        // for registry tweaks, values that are absent.
        Setting FromTweak(string id, Category category, Mark tags, string normal) =>
            new(id, category, tweaks[id].Title, tweaks[id].Detail, tags, new TweakOp(tweaks[id], normal));

        // A setting's ops are applied in the order listed. For example, dns-negative writes the
        // registry value and then flushes the DNS cache, so the change works at once. Service ops
        // pass the Start values 4 (disabled) and 2 (automatic). A CmdOp with two command lines
        // takes the second to undo the first, as with bcdedit's set and deletevalue, or netsh's
        // disabled and normal. The unchecked cast lets the all-ones pattern 0xFFFFFFFF stand as an
        // int, which is -1. PowerOp settings pass battery: false, so each touches only the
        // plugged-in value of the active plan. Titles and details of FromTweak settings come from
        // their Tweak, and the last argument is the Normal that an unsnapshotted restore goes back
        // to.
        return
        [
            // Umum
            new("search-index", Category.Umum, L.T("Hadkan pengindeksan carian"),
                L.T("Pengindeks carian berhenti semasa guna bateri dan menghormati mod kuasa, jadi ia tidak mengimbas cakera semasa anda bermain."),
                Mark.Recommended,
                new RegOp(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\Windows Search", "PreventIndexOnBattery", 1),
                new RegOp(@"HKLM\SOFTWARE\Microsoft\Windows Search\Gather\Windows\SystemIndex", "RespectPowerModes", 1, 0)),
            FromTweak("gamedvr", Category.Umum, Mark.Recommended, "[null,null]"),
            FromTweak("toasts", Category.Umum, Mark.None, "[null]"),
            new("telemetry", Category.Umum, L.T("Matikan telemetri Windows"),
                L.T("Hentikan servis Connected User Experiences and Telemetry dan tugas berjadual yang menghantar data penggunaan."),
                Mark.Recommended,
                RegOp.Service("DiagTrack", 4, 2),
                CmdOp.Task(@"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser"),
                CmdOp.Task(@"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator")),

            // Prestasi
            FromTweak("gamemode", Category.Prestasi, Mark.Recommended, "[null]"),
            FromTweak("visual", Category.Prestasi, Mark.None, VisualEffectsTweak.Normal),
            FromTweak("mouse", Category.Prestasi, Mark.Recommended, MouseAccelerationTweak.Normal),
            new("global-timer", Category.Prestasi, L.T("Resolusi pemasa global"),
                L.T("Windows 11 memberi resolusi pemasa halus hanya kepada apl yang memintanya. Tweak ini menjadikannya global seperti Windows 10, jadi game mendapat pemasa 0.5 ms."),
                Mark.Recommended | Mark.Reboot,
                new RegOp(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "GlobalTimerResolutionRequests", 1)),
            new("game-priority", Category.Prestasi, L.T("Utamakan game dalam penjadual multimedia"),
                L.T("Game mendapat keutamaan CPU dan GPU yang lebih tinggi, dan kerja latar dikurangkan semasa game berjalan."),
                Mark.Recommended,
                new RegOp(SystemProfile, "SystemResponsiveness", 10, 20),
                new RegOp(SystemProfile + @"\Tasks\Games", "Priority", 6, 2),
                new RegOp(SystemProfile + @"\Tasks\Games", "Scheduling Category", "High", "Medium")),

            // CPU & RAM
            new("cpu-min", Category.CpuRam, L.T("Pemproses sentiasa pada kelajuan penuh"),
                L.T("Keadaan pemproses minimum 100% pada pelan aktif (bila dicas), supaya CPU tidak perlu memanas semula setiap kali game memerlukan kuasa."),
                Mark.PowerHungry,
                new PowerOp("SUB_PROCESSOR", "PROCTHROTTLEMIN", 100, battery: false)),
            new("core-parking", Category.CpuRam, L.T("Matikan core parking"),
                L.T("Semua teras kekal aktif pada pelan aktif (bila dicas), jadi tiada kelewatan membangunkan teras semasa game."),
                Mark.PowerHungry,
                new PowerOp("SUB_PROCESSOR", "CPMINCORES", 100, battery: false)),
            new("sysmain", Category.CpuRam, L.T("Matikan SysMain (Superfetch)"),
                L.T("SysMain memuat awal apl ke RAM. Pada SSD kesannya kecil, dan mematikannya mengurangkan penggunaan cakera dan RAM di latar."),
                Mark.None,
                RegOp.Service("SysMain", 4, 2)),
            new("turbo", Category.CpuRam, L.T("Mod Turbo Boost agresif"),
                L.T("CPU naik ke frekuensi turbo secepat mungkin pada pelan aktif (bila dicas). Lebih haba dan kuasa."),
                Mark.PowerHungry | Mark.AdvancedPerformance,
                new PowerOp("SUB_PROCESSOR", "PERFBOOSTMODE", 2, battery: false)),

            // Rangkaian
            new("network-throttling", Category.Rangkaian, L.T("Matikan pendikitan rangkaian multimedia"),
                L.T("Windows mengehadkan paket rangkaian semasa main media. Tweak ini membuang had itu untuk ping yang lebih stabil."),
                Mark.Recommended,
                new RegOp(SystemProfile, "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF), 10)),
            new("delivery-p2p", Category.Rangkaian, L.T("Matikan perkongsian kemas kini P2P"),
                L.T("Delivery Optimization tidak lagi memuat naik kemas kini Windows kepada PC lain melalui internet anda."),
                Mark.Recommended,
                new RegOp(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", 0)),
            new("llmnr", Category.Rangkaian, L.T("Matikan LLMNR"),
                L.T("Protokol lama untuk mencari nama dalam rangkaian tempatan, yang boleh disalah guna untuk mencuri kata laluan pada Wi-Fi awam."),
                Mark.None,
                new RegOp(@"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast", 0)),
            new("dns-negative", Category.Rangkaian, L.T("Jangan simpan carian DNS yang gagal"),
                L.T("Laman atau pelayan game yang gagal dicari sekali boleh dicuba semula serta-merta. Cache DNS dikosongkan supaya berkesan terus."),
                Mark.None,
                new RegOp(@"HKLM\SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "MaxNegativeCacheTtl", 0),
                new NotifyOp(() => Shell.Run(["ipconfig.exe", "/flushdns"], true))),

            // GPU
            FromTweak("transparency", Category.Gpu, Mark.Recommended, "[null]"),
            new("hags", Category.Gpu, L.T("Penjadualan GPU dipercepat perkakasan"),
                L.T("GPU mengurus memorinya sendiri, mengurangkan latensi dan beban CPU. Perlukan pemacu dan GPU yang menyokongnya."),
                Mark.Reboot,
                new RegOp(@"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2)),
            new("windowed-games", Category.Gpu, L.T("Pengoptimuman untuk game bertetingkap"),
                L.T("Game DirectX dalam tetingkap atau tanpa bingkai menggunakan model persembahan moden, dengan latensi seperti skrin penuh."),
                Mark.None,
                new RegOp(@"HKCU\Software\Microsoft\DirectX\UserGpuPreferences", "DirectXUserGlobalSettings", "SwapEffectUpgradeEnable=1;")),
            new("mpo", Category.Gpu, L.T("Matikan Multi-Plane Overlay"),
                L.T("Membaiki kelipan dan skrin hitam sekejap pada sesetengah pemacu GPU, terutamanya dengan beberapa monitor."),
                Mark.Experimental | Mark.Reboot,
                new RegOp(@"HKLM\SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", 5)),

            // Bahaya
            new("spectre", Category.Bahaya, L.T("Matikan mitigasi Spectre dan Meltdown"),
                L.T("Memulihkan sedikit prestasi CPU pada pemproses lama, tetapi membuka PC kepada serangan yang dibaiki oleh mitigasi ini."),
                Mark.Breaking | Mark.Reboot,
                new RegOp(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "FeatureSettingsOverride", 3),
                new RegOp(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "FeatureSettingsOverrideMask", 3)),
            new("memory-integrity", Category.Bahaya, L.T("Matikan Integriti Memori (HVCI)"),
                L.T("Microsoft sendiri mencadangkannya untuk prestasi game, tetapi perlindungan kernel terhadap pemacu berniat jahat hilang."),
                Mark.Breaking | Mark.Reboot,
                new RegOp(@"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", 0)),
            new("dynamic-tick", Category.Bahaya, L.T("Matikan tik dinamik"),
                L.T("Pemasa kernel berdetik tetap dan tidak lagi tidur antara tik. Sesetengah pemain melaporkan input lebih konsisten."),
                Mark.PowerHungry | Mark.Experimental | Mark.Reboot,
                new CmdOp(["bcdedit.exe", "/set", "disabledynamictick", "yes"], ["bcdedit.exe", "/deletevalue", "disabledynamictick"])),
            new("tcp-autotuning", Category.Bahaya, L.T("Matikan penalaan automatik TCP"),
                L.T("Tetingkap penerimaan TCP ditetapkan. Boleh menstabilkan ping pada penghala lama, tetapi memperlahankan muat turun besar."),
                Mark.Breaking,
                new CmdOp(["netsh.exe", "interface", "tcp", "set", "global", "autotuninglevel=disabled"],
                    ["netsh.exe", "interface", "tcp", "set", "global", "autotuninglevel=normal"])),
            new("memory-compression", Category.Bahaya, L.T("Matikan pemampatan memori"),
                L.T("CPU tidak lagi memampatkan halaman RAM. Membantu PC dengan RAM besar, tetapi PC dengan RAM kecil akan lebih kerap guna fail halaman."),
                Mark.Experimental | Mark.Reboot,
                new CmdOp(Shell.PowerShell("Disable-MMAgent -MemoryCompression"), Shell.PowerShell("Enable-MMAgent -MemoryCompression"))),
        ];
    }
}
