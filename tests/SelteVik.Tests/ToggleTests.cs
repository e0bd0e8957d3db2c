namespace SelteVik.Tests;

public class ToggleTests
{
    [Fact]
    public void ToggleClickOnlyAsksAndOnSlidesStraightThereOffScreen()
    {
        int repaints = 0, clicks = 0;
        var toggle = new ToggleState(() => repaints++, () => repaints++, () => false);
        toggle.Click += (_, _) => clicks++;

        toggle.RaiseClick();
        Assert.Equal(1, clicks);
        Assert.False(toggle.On);

        toggle.On = true;
        Assert.Equal(1f, toggle.Progress);
        toggle.Enabled = false;
        Assert.True(repaints >= 2);
    }
}
