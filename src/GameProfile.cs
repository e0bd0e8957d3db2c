namespace SelteVik;

/// <summary>
/// One profiled game as stored in the profiles file, with what its registry values held before
/// the profile set them, so removing it can put each back.
/// </summary>
internal sealed class GameProfile
{
    public string Name { get; set; } = "";
    public string Exe { get; set; } = "";
    /// <summary>Index into CpuAffinity.Labels; 0 leaves the game on all cores.</summary>
    public int Affinity { get; set; }
    public bool Qos { get; set; }
    // The earlier values; null where the value did not exist.
    public int? CpuPriorityClass { get; set; }
    public int? IoPriority { get; set; }
    public string? GpuPreference { get; set; }
    public string? Layers { get; set; }
}
