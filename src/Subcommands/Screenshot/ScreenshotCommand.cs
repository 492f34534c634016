/*
 * Command that asks for capture settings in a modal dialog, then for a file path, and saves a
 * composite image of all docked views there, ending with a success message. Cancelling either
 * dialog ends with Result.Cancel. FinishCommand is called on every return path shown, before the
 * result is returned.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using LorleLix.Common.Commands;
using LorleLix.Common.Settings;
using LorleLix.Common.Localization;

namespace LorleLix.Subcommands.Screenshot
{
    public class ScreenshotCommand : CommandWithSettingsDialog<ScreenshotDialog>
    {
        public override string EnglishName => "JTScreenshot";

        /// <summary>
        /// The dialog is owned by the given window; its Config supplies the capture options read
        /// after it closes.
        /// </summary>
        public override ScreenshotDialog CreateDialog(Window owner)
        {
            return new ScreenshotDialog
            {
                Owner = owner,
            };
        }

        // Run command including settings dialog
        public override Result RunCommand(RhinoDoc doc, ScreenshotDialog settingsDialog)
        {
            // The settings dialog is modal, so nothing is captured until it has closed with OK.
            if (settingsDialog.ShowModal() != DialogResult.Ok)
            {
                FinishCommand();
                return Result.Cancel;
            }

            // The filters only guide the file choice; the saved format is decided from the
            // extension of the chosen name.
            SaveFileDialog saveFileDialog = new();
            saveFileDialog.Filters.Add(new FileFilter("PNG Image", ".png"));
            saveFileDialog.Filters.Add(new FileFilter("JPG Image", ".jpg", ".jpeg"));

            if (saveFileDialog.ShowDialog(null) != DialogResult.Ok)
            {
                FinishCommand();
                return Result.Cancel;
            }

            using System.Drawing.Bitmap screenshot = CaptureService.CaptureAllViews(doc, settingsDialog.Config);
            // The format follows the file name's extension: .jpg or .jpeg saves a JPEG, anything
            // else a PNG.
            var extension = System.IO.Path.GetExtension(saveFileDialog.FileName).ToLowerInvariant();
            screenshot.Save(saveFileDialog.FileName, extension is ".jpg" or ".jpeg" ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);

            // The message text and title come from localization keys written in braces.
            MessageBox.Show(StringLocalizer.Localize("{ScreenshotSaveSuccess}"), StringLocalizer.Localize("{ScreenshotSaveTitle}"), MessageBoxType.Information);

            FinishCommand();
            return Result.Success;
        }
    }
}
