/*
 * Builds an Eto form that lets the user pick a ring size by country and size, or type a radius,
 * and reports the resulting radius. Choosing a country fills the size list from that country's
 * RingSizeDictionary. A size choice, or a radius change raised by the manual input section, stores
 * RingRadius and re-raises RadiusChanged so a listener can react while the form is open. Create
 * closes with Ok only when the stored radius is usable; every other close leaves Result at Cancel.
 * The window position is kept in a static field so later instances open where the last one was.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using LorleLix.Common.Settings;
using LorleLix.Common.Localization;

namespace LorleLix.Subcommands.RingRail
{
    public partial class RingRailDialog : Form, ISettingsDialog
    {
        // ダイアログの最終位置をキャッシュする
        static Point lastLocation = new Point(400, 400);

        /// <summary>
        /// Raised with the new radius whenever either the size list or the manual input section
        /// sets RingRadius; whichever source fired last decides the value.
        /// </summary>
        public event EventHandler<double> RadiusChanged;//半径変更通知用イベント
        /// <summary>
        /// Forwarded from the manual input section's event of the same name, with this form as
        /// sender.
        /// </summary>
        public event EventHandler ManualInputModeEntered;

        /// <summary>
        /// Stays 0 until a size or a manual radius is chosen, so CanCreate rejects a form where
        /// nothing was picked.
        /// </summary>
        public double RingRadius { get; private set; }
        public DialogResult Result { get; private set; }

        public RingRailDialog()
        {
            Location = lastLocation;
            Padding = new Padding(7, 7, 7, 0);
            Resizable = false;
            Title = StringLocalizer.Localize("{RingRailDialogTitle}");
            ClientSize = new Size(280, 135);
            MinimumSize = new Size(280, 135);

            var createButton = new Button { Text = StringLocalizer.Localize("{Create}"), Width = 74, Height = 23 };
            var cancelButton = new Button { Text = StringLocalizer.Localize("{Cancel}"), Width = 82, Height = 23 };
            // Default result, so closing through the window frame or Cancel reports Cancel; only
            // the Create path below sets Ok.
            Result = DialogResult.Cancel;

            createButton.Click += (sender, e) =>
            {
                // Blocks closing with Ok while RingRadius is unset or invalid, and keeps the form
                // open after the warning.
                if (!CanCreate())
                {
                    MessageBox.Show(this, StringLocalizer.Localize("{RingRailWarnInputBeforeCreate}"), MessageBoxType.Warning);
                    return;
                }
                Close(DialogResult.Ok);
            };
            cancelButton.Click += (sender, e) => Close(DialogResult.Cancel);

            //---- create content

            var countrySelectorBox = new ComboBox { ReadOnly = true, Width = 166 };
            // Each item carries the country's RingSizeDictionary in Tag, which the country handler
            // reads back.
            countrySelectorBox.Items.AddRange(
                global::LorleLix.Subcommands.RingRail.RingSizes.Sizes.Select(kvp => new ListItem { Text = kvp.Key, Tag = kvp.Value })
            );
            // Disabled until a country is picked, since its items come from that country's table.
            var sizeSelectorBox = new ComboBox { Enabled = false, ReadOnly = true, Width = 166 };

            var radiusInputSection = new ManualRadiusInputSection(this, labelWidth: 95, inputWidth: 166);
            var countryLabel = new Label { Text = StringLocalizer.Localize("{RingRailCountry}"), Width = 95, Wrap = WrapMode.None };
            var sizeLabel = new Label { Text = StringLocalizer.Localize("{RingRailRingSize}"), Width = 95, Wrap = WrapMode.None };

            // Shared by the two handlers below: the country handler sets it, and the size handler
            // reads it once the size box has been enabled and filled.
            RingSizeDictionary sizeDict = null;
            countrySelectorBox.SelectedIndexChanged += (sender, e) =>
            {
                var selected = countrySelectorBox.Items[countrySelectorBox.SelectedIndex] as ListItem;
                sizeDict = selected.Tag as RingSizeDictionary;

                // Clearing drops the previous country's sizes, which leaves the size selection
                // empty.
                sizeSelectorBox.Items.Clear();
                sizeSelectorBox.Items.AddRange(
                    sizeDict.SizeDisplayTexts.Select(size => new ListItem { Text = size, Key = size })
                );
                sizeSelectorBox.Enabled = true;
            };

            sizeSelectorBox.SelectedIndexChanged += (sender, e) =>
            {
                // Skips the null key left by clearing the list, so no lookup runs without a
                // selected size.
                if (sizeSelectorBox.SelectedKey == null)
                    return;

                // Parses the display text back into a size, e.g. US "7" gives circumference 54.40
                // and a radius of 54.40 / π / 2 ≈ 8.658.
                RingRadius = sizeDict.GetCircleRadius(sizeSelectorBox.SelectedKey);
                RadiusChanged?.Invoke(this, RingRadius);
            };

            radiusInputSection.RadiusChanged += (sender, radius) =>
            {
                RingRadius = radius;
                RadiusChanged?.Invoke(this, RingRadius);
            };
            radiusInputSection.ManualInputModeEntered += (sender, e) => ManualInputModeEntered?.Invoke(this, EventArgs.Empty);

            //---- finalize layout

            var buttonLine = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Spacing = 15,
                Items =
                    {
                        createButton,
                        cancelButton,
                    }
            };

            // Empty scaling cells on both sides take the spare width, which centres the button
            // row.
            var buttonCell = new TableLayout()
            {
                Padding = new Padding(0),
                Spacing = new Size(0, 0),
                Rows =
                    {
                        new TableRow(new TableCell(null, true), buttonLine, new TableCell(null, true))
                    },
            };

            var tableLayout = new TableLayout()
            {
                Padding = new Padding(2, 2, 2, 0),
                Spacing = new Size(1, 2),
                Rows =
                    {
                        new TableRow(countryLabel, new TableCell(countrySelectorBox, true)),
                        new TableRow(sizeLabel, new TableCell(sizeSelectorBox, true)),
                        radiusInputSection.InputRow,
                    }
            };

            var rootLayout = new StackLayout()
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Padding(0),
                Spacing = 8,
            };

            rootLayout.Items.Add(tableLayout);
            rootLayout.Items.Add(buttonCell);

            Content = rootLayout;

            // Keeps the static position current so the next dialog opens at the same spot.
            LocationChanged += (sender, e) => lastLocation = this.Location;
        }

        public void Close(DialogResult result)
        {
            // Stored before closing so the caller can read the outcome from Result afterwards.
            Result = result;
            Close();
        }

        /// <summary>
        /// Accepts only a finite radius above Rhino's zero tolerance; the initial 0 fails the first
        /// test.
        /// </summary>
        bool CanCreate() => RingRadius > RhinoMath.ZeroTolerance && !double.IsNaN(RingRadius) && !double.IsInfinity(RingRadius);
    }
}
