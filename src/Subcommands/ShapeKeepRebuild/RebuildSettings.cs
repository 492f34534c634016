/*
 * User options for the shape-keeping rebuild, each with a localization key and limits for the
 * settings dialog; CurveRebuilder reads the geometry options, the command reads DeleteOriginal.
 */
using LorleLix.Common.Settings;

namespace LorleLix.Subcommands.ShapeKeepRebuild
{
    public class RebuildSettings
    {
        [IntSetting("{ShapeKeepRebuildDegree}", MinValue = 1, MaxValue = 20)]
        public int Degree { get; set; } = 1;

        [IntSetting("{ShapeKeepRebuildExtraPoints}", MinValue = 0, MaxValue = 50)]
        public int NumExtraPoints { get; set; } = 2;

        [BoolSetting("{ShapeKeepRebuildCornerControl}")]
        public bool CornerControl { get; set; } = true;

        /// <summary>
        /// Multiplies the gap to the nearest other point when placing corner points; 0.5 puts them
        /// halfway to that neighbour.
        /// </summary>
        [PercentageSetting(
            "{ShapeKeepRebuildCornerSmoothness}",
            EnableIf = nameof(CornerControl),
            MinValue = 0.1
        )]

        public double CornerSmoothness { get; set; } = 0.5;

        [BoolSetting("{ShapeKeepRebuildDeleteOriginalCurve}")]
        public bool DeleteOriginal { get; set; } = true;
    }
}
