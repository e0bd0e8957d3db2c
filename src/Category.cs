namespace SelteVik;

/// <summary>The tweak page a <see cref="Setting"/> belongs to, named as the sidebar names it.</summary>
internal enum Category { Umum, Prestasi, CpuRam, Rangkaian, Gpu, Bahaya }

/// <summary>What a <see cref="Setting"/> is known to do beyond its own change.</summary>
[Flags]
internal enum Mark
{
    None = 0,
    Recommended = 1,
    Breaking = 2,
    PowerHungry = 4,
    Experimental = 8,
    Reboot = 16,
    AdvancedPerformance = 32,
}
