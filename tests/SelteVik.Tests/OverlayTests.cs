using System.Reflection;

namespace SelteVik.Tests;

public class OverlayTests
{
    static OverlayTests() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DashboardTests).TypeHandle);

    [Fact]
    public void TheFirstRenderReadsEveryLineOfThePanel()
    {
        // Built through its non-public constructor with a zero handle.
        var game = (GameWindowTarget)Activator.CreateInstance(typeof(GameWindowTarget), BindingFlags.Instance | BindingFlags.NonPublic, null, [(nint)0, 1u, "Game"], null)!;
        using var overlay = new PerformanceOverlay(game);

        var lines = overlay.Read();

        // No frame has been read yet, so FPS shows a dash. The other lines are checked only by
        // their prefix.
        Assert.Equal(["FPS  —", "CPU", "GPU", "RAM"], lines.Select(line => line.StartsWith("FPS") ? line : line[..3]));
        Assert.Matches(@"^RAM  \d+\s?%$", lines[3]);
    }
}
