/*
 * Tests that the detector reports a window only when the show's rectangle has its centre on the
 * given screen, and that stepping forward and back changes the slide number kept in the file
 * Ui.SlideShow writes.
 */
namespace TorbeNo.Tests;

public class SlideShowTests
{
    [Fact]
    public void DetectorFindsTheShowOnlyOnTheScreenThatHoldsItsCentre()
    {
        var file = Ui.SlideShow();
        var screen = Screen.PrimaryScreen;
        Assert.True(PowerPointSlideShowDetector.TryGetSlideShowWindow(out var window, screen));
        Assert.NotEqual((nint)0, window);

        // Partly on this screen, but its centre is off it.
        File.WriteAllText(file, $"{screen.Bounds.Right - 100} 0 800 600 1");
        Assert.False(PowerPointSlideShowDetector.TryGetSlideShowWindow(out window, screen));
        Assert.Equal((nint)0, window);

        // With the file gone, the detector finds no show.
        File.Delete(file);
        Assert.False(PowerPointSlideShowDetector.TryGetSlideShowWindow(out _, screen));
    }

    [Fact]
    public void StepMovesTheSlideBothWays()
    {
        var file = Ui.SlideShow("0 0 800 600 3");
        PowerPointSlideController.Step(true, Screen.PrimaryScreen);
        PowerPointSlideController.Step(true, Screen.PrimaryScreen);
        PowerPointSlideController.Step(false, Screen.PrimaryScreen);
        // The file reads x y width height slide, so field 4 is the slide: 3, forward twice to 5,
        // back once to 4.
        Assert.Equal("4", File.ReadAllText(file).Split(' ')[4].Trim());
    }
}
