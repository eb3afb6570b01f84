/*
 * Checks two static MainWindow decisions, showing the global overlay and deferring the update
 * prompt, over three flag combinations; each checked case matches an OR of the two flags.
 */
using Xunit;

namespace QuadeLia.Tests.Shell;

public class MainWindowDecisionTests
{
    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    public void TheGlobalOverlayStaysWhileEitherPopupIsPresent(bool contentPopup, bool appUpdate, bool expected)
    {
        Assert.Equal(expected, MainWindow.ShouldShowGlobalOverlay(contentPopup, appUpdate));
    }

    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    public void TheUpdatePromptWaitsForContentPopupsAndDownloads(bool popupOnScreen, bool downloadRunning, bool expected)
    {
        Assert.Equal(expected, MainWindow.ShouldDeferAppUpdatePrompt(popupOnScreen, downloadRunning));
    }
}
