/*
 * Collects screenshot options in a dialog: grid, grid axes, axes, transparent background and
 * output size. It returns them as a CaptureConfig built from the current control states. Each
 * change to a check box or to the resolution choice captures all views of the active document
 * again and shows that capture as a preview image. The Ok and Cancel buttons close the dialog with
 * the matching DialogResult, and the ISettingsDialog.Close implementation forwards to the same
 * Close.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace LorleLix.Subcommands.Screenshot
{
    public class ScreenshotDialog : Dialog<DialogResult>, global::LorleLix.Common.Settings.ISettingsDialog
    {
        private readonly CheckBox grid;
        private readonly CheckBox gridAxes;
        private readonly CheckBox transparentBackground;
        private readonly CheckBox axes;
        private readonly ComboBox resolution;
        private readonly NumericStepper xRes;
        private readonly NumericStepper yRes;
        private readonly ImageView preview;

        /// <summary>
        /// Index 0 returns Size.Empty, index 1 uses the custom steppers, and any other entry is
        /// split at 'x'. For example, "1366x768" gives width 1366 and height 768.
        /// </summary>
        private Size GetSelectedRes()
        {
            if (resolution.SelectedIndex == 0) return Size.Empty;
            if (resolution.SelectedIndex == 1) return new Size((int)xRes.Value, (int)yRes.Value);

            string[] split = resolution.SelectedValue.ToString().Split('x');
            return new Size(int.Parse(split[0]), int.Parse(split[1]));
        }

        /// <summary>
        /// A new config is built on every read. A null (indeterminate) check state counts as false.
        /// </summary>
        public CaptureConfig Config => new CaptureConfig()
        {
            DrawGrid = grid.Checked ?? false,
            DrawGridAxes = gridAxes.Checked ?? false,
            DrawAxes = axes.Checked ?? false,
            TransparentBackground = transparentBackground.Checked ?? false,
            ScaleSize = GetSelectedRes()
        };

        public ScreenshotDialog()
        {
            // 初始化控件
            grid = new CheckBox();
            gridAxes = new CheckBox();
            transparentBackground = new CheckBox();
            axes = new CheckBox();
            resolution = new ComboBox();
            // The steppers accept 1 to 10000 and start at 1920 by 1080. GetSelectedRes truncates
            // their values to int.
            xRes = new NumericStepper() { MinValue = 1, MaxValue = 10000, Value = 1920 };
            yRes = new NumericStepper() { MinValue = 1, MaxValue = 10000, Value = 1080 };
            preview = new ImageView();

            Resizable = false;
            Minimizable = false;
            Maximizable = false;
            Padding = new Padding(5);

            Title = global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotSettingsDialogTitle}");
            global::LorleLix.Common.Settings.SettingsDialogStateManager.EnableLocationMemory(this);

            // The ReadOnly combo box allows only the listed items to be chosen. GetSelectedRes
            // relies on every entry after the first two having the "WxH" form.
            resolution.ReadOnly = true;
            resolution.Items.Add(global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotResViewport}"));
            resolution.Items.Add(global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotResCustom}"));
            resolution.Items.Add("3200x2400");
            resolution.Items.Add("2048x1536");
            resolution.Items.Add("1920x1080");
            resolution.Items.Add("1366x768");
            resolution.Items.Add("1280x720");
            resolution.Items.Add("1024x768");
            resolution.Items.Add("800x600");
            resolution.Items.Add("640x480");
            // The index is set before the SelectedIndexChanged handler is attached, so no handler
            // runs here. That is why the steppers are disabled explicitly below and the first
            // preview is drawn by a direct call.
            resolution.SelectedIndex = 0;

            var cancel = new Button { Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{Cancel}") };

            cancel.Click += (sender, e) => Close(DialogResult.Cancel);

            var ok = new Button { Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotCapture}") };

            ok.Click += (sender, e) => Close(DialogResult.Ok);

            yRes.Enabled = xRes.Enabled = false;
            resolution.SelectedIndexChanged += (s, e) =>
            {
                // The width and height steppers are editable only while Custom, at index 1, is
                // selected.
                yRes.Enabled = xRes.Enabled = resolution.SelectedIndex == 1;
                UpdatePreview();
            };

            // The preview always uses a fixed capture size, so the width and height steppers are
            // given no handler that refreshes it.
            grid.CheckedChanged += (_s, _e) => UpdatePreview();
            gridAxes.CheckedChanged += (_s, _e) => UpdatePreview();
            axes.CheckedChanged += (_s, _e) => UpdatePreview();
            transparentBackground.CheckedChanged += (_s, _e) => UpdatePreview();
            UpdatePreview();

            Content = new TableLayout
            {
                Padding = new Padding(5),
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableLayout
                    {
                        Spacing = new Size(5, 5),
                        Rows =
                        {
                            new TableRow(new Label { Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotDrawGrid}") }, grid),
                            new TableRow(new Label { Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotDrawGridAxes}") }, gridAxes),
                            new TableRow(new Label { Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotDrawAxes}") }, axes),
                            new TableRow(new Label { Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotTransparentBackground}") }, transparentBackground),
                            new TableRow(new Label { Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotResolution}") }, resolution),
                            new TableRow(new Label { Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotCustomWidth}") }, xRes),
                            new TableRow(new Label { Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotCustomHeight}") }, yRes)
                        }
                    },
                    new TableRow(new Label {Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{ScreenshotPreview}") }),
                    new TableRow(preview),
                    new TableLayout
                    {
                        Spacing = new Size(5, 5),
                        Rows = { new TableRow(cancel, ok) }
                    }
                }
            };
        }

        /// <summary>
        /// The explicit interface implementation routes the settings framework's Close call to
        /// Dialog.Close, which sets the dialog's Result.
        /// </summary>
        void global::LorleLix.Common.Settings.ISettingsDialog.Close(DialogResult result)
        {
            Close(result);
        }

        private void UpdatePreview()
        {
            // The preview copies every flag from Config but replaces the chosen size with 1024 by
            // 768.
            CaptureConfig currentConfig = Config;
            var previewConfig = new CaptureConfig()
            {
                DrawAxes = currentConfig.DrawAxes,
                DrawGrid = currentConfig.DrawGrid,
                DrawGridAxes = currentConfig.DrawGridAxes,
                ScaleSize = new Size(1024, 768),
                TransparentBackground = currentConfig.TransparentBackground
            };
            // The capture and the image it replaces are released once the new image is shown.
            using var capture = CaptureService.CaptureAllViews(Rhino.RhinoDoc.ActiveDoc, previewConfig);
            // The old image is disposed only after the new one has been assigned, so the ImageView
            // never holds a disposed image.
            var previousImage = preview.Image;
            preview.Image = Rhino.UI.EtoExtensions.ToEto(capture);
            previousImage?.Dispose();
            // The 1024 by 768 capture is displayed in a 512 by 360 view.
            preview.Width = 512;
            preview.Height = 360;
        }
    }
}
