// Tests share the registry, the process environment and WinForms' one UI thread, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelteVik.Tests;

public class FoundationTests
{
    [Fact]
    public void RunReturnsOutputAndThrowsOnExitUnlessTolerant()
    {
        // Run takes the program and its arguments as an array and returns standard output,
        // trailing newline included.
        Assert.Equal("hello\n", Shell.Run(["sh", "-c", "echo hello"]));
        // A non-zero exit throws, and the message carries both the exit code and standard error.
        var failed = Assert.Throws<InvalidOperationException>(() => Shell.Run(["sh", "-c", "echo bad >&2; exit 3"]));
        Assert.Contains("3", failed.Message);
        Assert.Contains("bad", failed.Message);
        // With tolerant set, exit code 3 is ignored and standard output is still returned.
        Assert.Equal("out\n", Shell.Run(["sh", "-c", "echo out; exit 3"], tolerant: true));
    }

    [Fact]
    public void RunThrowsWhenTheProgramCannotStartOrOverrunsItsTimeout()
    {
        // A program that cannot be found throws the same exception type as a failing exit.
        Assert.Throws<InvalidOperationException>(() => Shell.Run(["no-such-program-here"]));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The 500 ms timeout has to throw long before sleep would end, which the 10 s bound
        // checks.
        Assert.Throws<TimeoutException>(() => Shell.Run(["sleep", "30"], timeoutMs: 500));
        Assert.True(watch.ElapsedMilliseconds < 10_000);
    }

    [Fact]
    public void RunPassesArgumentsWithSpacesAndQuotesWhole()
    {
        // sh -c puts the following arguments into $0 and $1, so the output shows each one arrived
        // whole, with its space and its quote.
        Assert.Equal("a b|c\"d\n", Shell.Run(["sh", "-c", "printf '%s|%s\\n' \"$0\" \"$1\"", "a b", "c\"d"]));
    }
}
