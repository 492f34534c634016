/*
 * Settings for round gems: one diameter plus depth, each from 0 to 1000 with two decimals, and
 * block mode on by default.
 */
using LorleLix.Common.Settings;

namespace LorleLix.Subcommands.GemCreator.Base;

public class GemRoundSettings
{
    [DoubleSetting("{Diameter}", MinValue = 0.0, MaxValue = 1000.0, Precision = 2)]
    public double Diameter { get; set; } = 1.0;

    [DoubleSetting("{GemDepth}", MinValue = 0.0, MaxValue = 1000.0, Precision = 2)]
    public double Depth { get; set; } = 1.0;

    [BoolSetting("{BlockMode}")]
    public bool BlockMode { get; set; } = true;
}
