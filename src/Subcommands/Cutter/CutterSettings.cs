/*
 * Cutter shape parameters edited in the settings dialog. Each attribute gives the control a
 * localized label key, a value range and a decimal precision. BottomShape holds the selected index
 * into its Values list. The three static fields name those indexes, so their numbers must follow
 * the order of the Values array.
 */
using LorleLix.Common.Settings;

namespace LorleLix.Subcommands.Cutter;

public class CutterSettings
{
    /// <summary>
    /// The values 0, 1 and 2 match the positions of round, square and hexagon in the BottomShape
    /// Values list below.
    /// </summary>
    public static int BottomShapeRound = 0;

    public static int BottomShapeSquare = 1;

    public static int BottomShapeHexagon = 2;

    /// <summary>
    /// This is the only setting that allows negative values, from -1 to 1. It defaults to 0, as
    /// does BottomOffset.
    /// </summary>
    [DoubleSetting("{CutterVerticalOffset}", MinValue = -1, MaxValue = 1, Precision = 2)]
    public double VerticalOffset { get; set; }

    [DoubleSetting("{CutterBottomOffset}", MinValue = 0, MaxValue = 1, Precision = 2)]
    public double BottomOffset { get; set; }

    [DoubleSetting("{CutterGirdleThickness}", MinValue = 0, MaxValue = 1, Precision = 2)]
    public double GirdleThickness { get; set; } = 0.1;
    
    [DoubleSetting("{CutterTopLength}", MinValue = 0, MaxValue = 10, Precision = 2)]
    public double TopLength { get; set; } = 0.8;

    /// <summary>
    /// The minimum is 0.01, while BottomScale may go down to 0.
    /// </summary>
    [DoubleSetting("{CutterTopScale}", MinValue = 0.01, MaxValue = 1, Precision = 2)]
    public double TopScale { get; set; } = 0.65;

    [DoubleSetting("{CutterTopOffset}", MinValue = 0, MaxValue = 10, Precision = 2)]
    public double TopOffset { get; set; } = 0.05;

    [DoubleSetting("{CutterBottomScale}", MinValue = 0, MaxValue = 1, Precision = 2)]
    public double BottomScale { get; set; } = 0.5;

    [DoubleSetting("{CutterBottomLength}", MinValue = 0, MaxValue = 10, Precision = 2)]
    public double BottomLength { get; set; } = 2;

    [SelectSetting("{CutterBottomShape}",
        Values = new[]
        {
            "{CutterBottomShapeRound}",
            "{CutterBottomShapeSquare}",
            "{CutterBottomShapeHexagon}",
        })]
    public int BottomShape { get; set; } = BottomShapeRound;
}
