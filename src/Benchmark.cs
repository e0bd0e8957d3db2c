using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace SelteVik;

internal sealed record BenchResult(DateTime Date, long Single, long Multi, double MemoryGBs, string Note);

/// <summary>
/// Built-in benchmarks: integer CPU throughput on one thread and on all logical cores,
/// and memory copy throughput, so that profiles can be compared with each other.
/// </summary>
internal static class Benchmark
{
    private const int Seconds = 3; // 3 s per run

    /// <summary>Integer work in an xorshift chain - cannot be vectorized away.</summary>
    private static long Work(long milliseconds)
    {
        var sw = Stopwatch.StartNew();
        // A nonzero seed is needed, since an all-zero xorshift state would stay zero.
        ulong x = 88172645463325252;
        long iterations = 0;
        // Checking the clock only every 20000 steps keeps timing cost out of the count; one
        // iteration is one such block.
        while (sw.ElapsedMilliseconds < milliseconds)
        {
            for (int i = 0; i < 20_000; i++)
            {
                x ^= x << 13; x ^= x >> 7; x ^= x << 17;
                x += (ulong)i * 2654435761;
            }
            iterations++;
        }
        // Keeps x observable so the loop is not removed as dead code.
        GC.KeepAlive(x);
        return iterations;
    }

    /// <summary>One thread at the highest priority.</summary>
    public static long CpuSingle()
    {
        var thread = Thread.CurrentThread;
        var previous = thread.Priority;
        thread.Priority = ThreadPriority.Highest;
        try
        {
            Work(300); // warm-up, so that frequency and caches are already at their target value
            // Iterations per second, for example 30000 blocks in 3 s give 10000.
            return Work(Seconds * 1000) / Seconds;
        }
        finally { thread.Priority = previous; }
    }

    /// <summary>All logical cores, one thread each.</summary>
    public static long CpuMulti()
    {
        int n = Environment.ProcessorCount;
        var results = new long[n];
        // Each thread writes only its own slot, so results needs no locking.
        var threads = Enumerable.Range(0, n).Select(i => new Thread(() => results[i] = Work(Seconds * 1000)) { IsBackground = true, Priority = ThreadPriority.AboveNormal }).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());
        return results.Sum() / Seconds;
    }

    /// <summary>
    /// Sequential 256 MB copy (read + write = 512 MB per pass) for two seconds,
    /// returned in GB/s.
    /// </summary>
    public static double Memory()
    {
        // Uninitialized arrays skip zeroing; the first full copy below commits the pages.
        var src = GC.AllocateUninitializedArray<byte>(256 << 20);
        var dst = GC.AllocateUninitializedArray<byte>(256 << 20);
        // Only the first 4 KB is filled, which is enough for a copy whose speed does not depend on
        // content.
        new Random(1).NextBytes(src.AsSpan(0, 4096));
        src.AsSpan().CopyTo(dst); // touch the pages first so that page faults are not measured

        var sw = Stopwatch.StartNew();
        int passes = 0;
        while (sw.Elapsed.TotalSeconds < 2)
        {
            src.AsSpan().CopyTo(dst);
            passes++;
        }
        // Each pass reads and writes 256 MiB, so one pass per second is about 0.54 GB/s.
        return passes * 2.0 * (256 << 20) / sw.Elapsed.TotalSeconds / 1e9; // GB/s in and out of the RAM
    }

    public static List<BenchResult> History(string file)
    {
        // A missing or unreadable file gives an empty history rather than an error.
        try { return JsonSerializer.Deserialize<List<BenchResult>>(File.ReadAllText(file)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Only the newest 20 results are kept.
    /// </summary>
    public static void Save(string file, List<BenchResult> history)
        => File.WriteAllText(file, JsonSerializer.Serialize(history.TakeLast(20)));
}
