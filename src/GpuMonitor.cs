using System.Diagnostics;

namespace SelteVik;

/// <summary>
/// GPU load and dedicated memory in use, from Windows' GPU performance counters (Windows 10 1709
/// and later). Either reading is null where Windows can't tell.
/// </summary>
internal sealed class GpuMonitor : IDisposable
{
    // One counter per 3D engine instance; instances come and go with the processes using the GPU.
    private readonly Dictionary<string, PerformanceCounter> engines = [];

    public (double? Usage, long? Memory) Read()
    {
        double? usage = null;
        long? memory = null;
        try
        {
            var names = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                .Where(name => name.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase)).ToHashSet();
            foreach (var gone in engines.Keys.Where(name => !names.Contains(name)).ToList())
            {
                engines[gone].Dispose();
                engines.Remove(gone);
            }
            foreach (var name in names.Where(name => !engines.ContainsKey(name)))
                engines[name] = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true);
            // Task Manager's 3D figure is the sum over the processes using the engine.
            usage = Math.Clamp(engines.Values.Sum(counter => counter.NextValue()) / 100d, 0, 1);
        }
        catch (InvalidOperationException) { }
        try
        {
            var adapters = new PerformanceCounterCategory("GPU Adapter Memory");
            memory = adapters.GetInstanceNames().Sum(name =>
            {
                using var counter = new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", name, true);
                return counter.RawValue;
            });
        }
        catch (InvalidOperationException) { }
        return (usage, memory);
    }

    public void Dispose()
    {
        foreach (var counter in engines.Values) counter.Dispose();
        engines.Clear();
    }
}
