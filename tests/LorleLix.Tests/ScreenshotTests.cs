/*
 * Tests the screenshot command from its settings dialog to the saved file, and the image sizes
 * CaptureService produces. Choose returns a callback that sets the resolution index and clicks
 * Capture or Cancel; the save path is passed as a typed answer. The last two tests call
 * CaptureService directly with the dialog's config or a default one.
 */
using Eto.Forms;
using LorleLix.Common.Localization;
using LorleLix.Subcommands.Screenshot;
using Rhino.Commands;
using Xunit;

namespace LorleLix.Tests;

public class ScreenshotTests
{
    private static Action<ScreenshotDialog> Choose(int resolutionIndex, bool capture = true) => dialog =>
    {
        dialog.Children.OfType<ComboBox>().Single().SelectedIndex = resolutionIndex;
        var button = capture ? "{ScreenshotCapture}" : "{Cancel}";
        // The button is found by its localized text, and Single fails if none or several match.
        dialog.Children.OfType<Button>().Single(b => b.Text == StringLocalizer.Localize(button)).PerformClick();
    };

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each run writes a new file in the temp
    /// folder.
    /// </summary>
    private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}{extension}");

    /// <summary>
    /// Each row pairs an extension with the name that System.Drawing reports for the matching image
    /// format.
    /// </summary>
    [Theory]
    [InlineData(".png", "Png")]
    [InlineData(".jpg", "Jpeg")]
    public void CaptureSavesOneImageOfTheChosenSize(string extension, string format)
    {
        TestHost.EmptyDoc();
        var file = TempFile(extension);

        // Resolution index 4 is expected to give 1920 by 1080.
        var (result, output) = TestHost.Capture(() => TestHost.RunBehindLicence(new ScreenshotCommand(), Choose(4), file));

        Assert.Equal(Result.Success, result);
        Assert.Contains(StringLocalizer.Localize("{ScreenshotSaveSuccess}"), output);
        // Reading the file back checks both its size and its encoding; disposal releases the file
        // handle.
        using var image = new System.Drawing.Bitmap(file);
        Assert.Equal((1920, 1080), (image.Width, image.Height));
        Assert.Equal(format, image.RawFormat.ToString());
    }

    [Fact]
    public void CancelInEitherDialogSavesNothing()
    {
        TestHost.EmptyDoc();

        var (inSettings, _) = TestHost.Capture(() => TestHost.RunBehindLicence(new ScreenshotCommand(), Choose(4, capture: false)));
        // Capture is clicked here, but the lone return leaves the save prompt without a path.
        var (inSaveDialog, output) = TestHost.Capture(() => TestHost.RunBehindLicence(new ScreenshotCommand(), Choose(4), ""));

        Assert.Equal((Result.Cancel, Result.Cancel), (inSettings, inSaveDialog));
        // Only the output of the save-prompt cancel is checked.
        Assert.DoesNotContain(StringLocalizer.Localize("{ScreenshotSaveSuccess}"), output);
    }

    [Fact]
    public void SizesFollowTheChoice()
    {
        TestHost.Load();
        var dialog = new ScreenshotDialog();
        var resolution = dialog.Children.OfType<ComboBox>().Single();
        var steppers = dialog.Children.OfType<NumericStepper>().ToList();

        (int, int) Captured()
        {
            // Captures with the dialog's current config and disposes the image once its size is
            // read.
            using var image = CaptureService.CaptureAllViews(TestHost.Doc, dialog.Config);
            return (image.Width, image.Height);
        }

        // The four docked views, 800 by 600 each, span 1600 by 1200 pixels.
        Assert.Equal((1600, 1200), Captured());
        resolution.SelectedIndex = 1;
        // Index 1 makes the two steppers set the width and height.
        steppers[0].Value = 300;
        steppers[1].Value = 200;
        Assert.Equal((300, 200), Captured());
        // Index 8 is expected to give 800 by 600.
        resolution.SelectedIndex = 8;
        Assert.Equal((800, 600), Captured());
    }

    [Fact]
    public void WithoutADockedViewTheImageIsOnePixel()
    {
        var views = TestHost.Doc.Views.ToList();
        // Floating every view leaves no docked view; the finally block docks them again so later
        // tests see the four-view layout.
        views.ForEach(v => v.Floating = true);
        try
        {
            using var image = CaptureService.CaptureAllViews(TestHost.Doc, default);
            Assert.Equal((1, 1), (image.Width, image.Height));
        }
        finally
        {
            views.ForEach(v => v.Floating = false);
        }
    }
}
