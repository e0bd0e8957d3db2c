namespace SelteVik;

/// <summary>One row of the heaviest processes: working set in bytes and CPU share 0..1.</summary>
internal sealed record HeavyProcess(int Id, string Name, long Memory, double Cpu);
