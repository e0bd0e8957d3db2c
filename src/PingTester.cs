/*
 * Builds a list of latency targets and measures each one: the IPv4 default gateway if one exists,
 * two public DNS resolvers, and a set of regional cloud endpoints. Test resolves a target to an
 * IPv4 address and times a fixed number of ICMP echoes or TCP connects. If ICMP never answers, it
 * falls back to TCP port 53. It then reduces the samples to an average, jitter and loss. Setting
 * SELTEVIK_PING_HOST points every target at one host while keeping the original names and regions.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SelteVik;

/// <summary>
/// Tcp makes the first probe round a TCP connect to port 443 instead of an ICMP echo.
/// </summary>
internal sealed record PingTarget(string Name, string Region, string Host, bool Tcp);
/// <summary>
/// Average is null when no probe succeeded. Loss is a fraction from 0 to 1. Method records the
/// probe type that produced the samples.
/// </summary>
internal sealed record PingResult(PingTarget Target, double? Average, double Jitter, double Loss, string Method);

/// <summary>See how close this PC is to each region before trusting an optimizer.</summary>
internal static class PingTester
{
    public static List<PingTarget> Targets()
    {
        var targets = new List<PingTarget>();
        var gateway = Gateway();
        if (gateway != null) targets.Add(new PingTarget("Router (gateway)", "LAN", gateway, false));
        targets.AddRange(new[]
        {
            new PingTarget("Cloudflare DNS", "Global", "1.1.1.1", false),
            new PingTarget("Google DNS", "Global", "8.8.8.8", false),
            new PingTarget("AWS Singapura", "ap-southeast-1", "ec2.ap-southeast-1.amazonaws.com", true),
            new PingTarget("AWS Jakarta", "ap-southeast-3", "ec2.ap-southeast-3.amazonaws.com", true),
            new PingTarget("AWS Hong Kong", "ap-east-1", "ec2.ap-east-1.amazonaws.com", true),
            new PingTarget("AWS Tokyo", "ap-northeast-1", "ec2.ap-northeast-1.amazonaws.com", true),
            new PingTarget("AWS Mumbai", "ap-south-1", "ec2.ap-south-1.amazonaws.com", true),
            new PingTarget("AWS Sydney", "ap-southeast-2", "ec2.ap-southeast-2.amazonaws.com", true),
            new PingTarget("AWS Frankfurt", "eu-central-1", "ec2.eu-central-1.amazonaws.com", true),
            new PingTarget("AWS Oregon (AS)", "us-west-2", "ec2.us-west-2.amazonaws.com", true)});
        // Each target is copied with only Host replaced, so the list keeps its labels but every
        // entry measures the same host.
        return Environment.GetEnvironmentVariable("SELTEVIK_PING_HOST") is { } host ? targets.ConvertAll(t => t with { Host = host }) : targets;
    }

    private static string? Gateway() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().GatewayAddresses)
        .Select(g => g.Address)
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any))
        ?.ToString();

    public static async Task<PingResult> Test(PingTarget target, int count = 6)
    {
        var times = new List<double>();
        var method = target.Tcp ? "TCP" : "ICMP";
        IPAddress? address = null;
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(target.Host);
            address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
        catch { }
        // A failed DNS lookup, or a name with no IPv4 address, is reported as full loss with no
        // average.
        if (address == null) return new PingResult(target, null, 0, 1, method);
        var host = address.ToString();
        for (var i = 0; i < count; i++)
        {
            double? value = target.Tcp ? await TcpConnect(host) : await Icmp(host);
            if (value.HasValue) times.Add(value.Value);
            // The 120 ms pause spaces out the first round of probes; the port 53 fallback loop
            // below has no pause.
            await Task.Delay(120);
        }
        // No ICMP reply (most cloud endpoints block it): fall back to DNS port 53 over TCP.
        if (times.Count == 0 && !target.Tcp)
        {
            method = "TCP";
            for (var i = 0; i < count; i++)
            {
                // The fallback runs the same count, so loss is measured against count. For
                // example, 4 of 6 successes gives a loss of 1 - 4/6 ≈ 0.33.
                var value = await TcpConnect(host, 53);
                if (value.HasValue) times.Add(value.Value);
            }
        }
        if (times.Count == 0) return new PingResult(target, null, 0, 1, method);
        // Jitter is the mean absolute difference between consecutive successful samples. For
        // samples 10, 14 and 12 ms, the differences are 4 and 2, giving a jitter of 3.
        var jitter = times.Count > 1 ? times.Zip(times.Skip(1), (a, b) => Math.Abs(a - b)).Average() : 0;
        return new PingResult(target, times.Average(), jitter, 1 - times.Count / (double)count, method);
    }

    private static async Task<double?> Icmp(string host)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, 1000);
            // A one-second timeout or any non-success status gives null, which counts as a lost
            // probe.
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch { return null; }
    }

    private static async Task<double?> TcpConnect(string host, int port = 443)
    {
        try
        {
            using var client = new TcpClient();
            // The stopwatch starts just before the connect, so the time covers only the connect.
            // The 1500 ms token cancels slow attempts, which throw and return null.
            var watch = Stopwatch.StartNew();
            using var timeout = new CancellationTokenSource(1500);
            await client.ConnectAsync(host, port, timeout.Token);
            return watch.Elapsed.TotalMilliseconds;
        }
        catch { return null; }
    }
}
