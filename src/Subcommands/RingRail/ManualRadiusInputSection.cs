/*
 * Lets the user type a positive diameter or circumference and converts it to a radius, reported
 * through RadiusChanged. Two check boxes choose how the typed number is read, and their handlers
 * keep one of them checked at a time. Focusing or editing the text box, or toggling either check
 * box, first raises ManualInputModeEntered and then tries to recompute the radius. Text that does
 * not parse, or a value of zero or less, raises nothing further. The host layout places InputRow
 * and OptionRow, which the constructor builds.
 */
using System;
using System.Globalization;
using Eto.Forms;

namespace LorleLix.Subcommands.RingRail
{
    internal class ManualRadiusInputSection
    {
        private readonly Form owner;
        private readonly TextBox manualValueBox;
        private readonly CheckBox diameterCheckBox;
        private readonly CheckBox circumferenceCheckBox;

        public event EventHandler<double> RadiusChanged;
        public event EventHandler ManualInputModeEntered;

        public TableRow InputRow { get; }
        public TableRow OptionRow { get; }

        /// <summary>
        /// labelWidth fixes the width of the caption cell and inputWidth fixes the width of the
        /// text box. The value cell is created with scaling on, so it takes the remaining row
        /// width. OptionRow is created as an empty row.
        /// </summary>
        public ManualRadiusInputSection(Form owner, int labelWidth = 130, int inputWidth = 210)
        {
            this.owner = owner;
            manualValueBox = new TextBox
            {
                PlaceholderText = global::LorleLix.Common.Localization.StringLocalizer.Localize("{RingRailManualValuePlaceholder}"),
                Width = inputWidth
            };
            diameterCheckBox = new CheckBox
            {
                Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{RingRailDiameter}"),
                Checked = true
            };
            circumferenceCheckBox = new CheckBox
            {
                Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{RingRailCircumference}"),
                Checked = false
            };

            var optionPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Items =
                {
                    diameterCheckBox,
                    circumferenceCheckBox
                }
            };

            var valuePanel = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 2,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    manualValueBox,
                    optionPanel
                }
            };

            InputRow = new TableRow(
                new TableCell(new Label
                {
                    Text = global::LorleLix.Common.Localization.StringLocalizer.Localize("{RingRailManualInput}"),
                    Width = labelWidth,
                    Wrap = WrapMode.None
                }),
                new TableCell(valuePanel, true));

            OptionRow = new TableRow();

            // Checking one box unchecks the other, and unchecking the only checked box checks it
            // again. Setting the other box runs that box's handler nested inside this one, so a
            // single click can raise ManualInputModeEntered and RadiusChanged twice.
            diameterCheckBox.CheckedChanged += (sender, e) =>
            {
                ManualInputModeEntered?.Invoke(this, EventArgs.Empty);
                if (diameterCheckBox.Checked == true)
                    circumferenceCheckBox.Checked = false;
                else if (circumferenceCheckBox.Checked != true)
                    diameterCheckBox.Checked = true;

                TryRaiseManualRadiusPreview();
            };

            circumferenceCheckBox.CheckedChanged += (sender, e) =>
            {
                ManualInputModeEntered?.Invoke(this, EventArgs.Empty);
                if (circumferenceCheckBox.Checked == true)
                    diameterCheckBox.Checked = false;
                else if (diameterCheckBox.Checked != true)
                    circumferenceCheckBox.Checked = true;

                TryRaiseManualRadiusPreview();
            };

            manualValueBox.GotFocus += (sender, e) =>
            {
                ManualInputModeEntered?.Invoke(this, EventArgs.Empty);
            };

            // Empty or unparseable text still raises ManualInputModeEntered, but
            // TryRaiseManualRadiusPreview then returns without reporting a radius.
            manualValueBox.TextChanged += (sender, e) =>
            {
                ManualInputModeEntered?.Invoke(this, EventArgs.Empty);
                TryRaiseManualRadiusPreview();
            };
        }

        private void TryRaiseManualRadiusPreview()
        {
            if (!TryParseNumber(manualValueBox.Text, out var value))
                return;

            // A value of zero or less ends the method here, so listeners get no new radius for it.
            if (value <= 0)
                return;

            if (diameterCheckBox.Checked == true)
            {
                // The typed number is read as a diameter, so an entry of 20 reports a radius of
                // 10.
                double radius = value / 2.0;
                RadiusChanged?.Invoke(this, radius);
                return;
            }

            if (circumferenceCheckBox.Checked == true)
            {
                // The typed number is read as a circumference, so an entry of 31.4159 reports a
                // radius of about 5.
                double radius = value / (2.0 * Math.PI);
                RadiusChanged?.Invoke(this, radius);
            }
        }

        private static bool TryParseNumber(string text, out double value)
        {
            // The current culture is tried first and the invariant culture second. In a culture
            // that uses a comma as the decimal mark, "2.5" fails at first, because
            // NumberStyles.Float does not allow group separators, and the invariant pass then
            // reads it as 2.5.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return true;

            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
