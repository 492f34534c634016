/*
 * Holds the editable prong parameters. Each property's attribute gives the dialog's label key, and
 * for numbers the allowed range and decimal places.
 */
using LorleLix.Common.Settings;

namespace LorleLix.Subcommands.Prong
{
    public class ProngSettings
    {
        [DoubleSetting("{ProngVerticalOffset}", MinValue = -5, MaxValue = 5, Precision = 2)]
        public double VerticalOffset { get; set; }

        [BoolSetting("{ProngFlipProng}")]
        public bool FlipProng { get; set; }

        [DoubleSetting("{ProngCapHeight}", MinValue = 0, MaxValue = 1, Precision = 2)]
        public double CapHeight { get; set; } = 1;

        [DoubleSetting("{ProngDiameter}", MinValue = 0.01, MaxValue = 10, Precision = 2)]
        public double Diameter { get; set; } = 0.5;

        [DoubleSetting("{ProngTopLength}", MinValue = 0.01, MaxValue = 10, Precision = 2)]
        public double TopLength { get; set; } = 0.5;

        [DoubleSetting("{ProngBottomLength}", MinValue = 0.01, MaxValue = 10, Precision = 2)]
        public double BottomLength { get; set; } = 0.1;
    }
}
