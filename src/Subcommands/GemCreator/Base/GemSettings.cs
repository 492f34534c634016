/*
 * Per-axis gem size settings. GemCommandBase passes Length, Width and Depth as the x, y and z
 * scale of CreateTransform, and passes BlockMode to AddGeometry.
 */
using LorleLix.Common.Settings;

namespace LorleLix.Subcommands.GemCreator.Base;

public class GemSettings
{
    [DoubleSetting("{GemLength}", MinValue = 0.0, MaxValue = 1000.0, Precision = 2)]
    public double Length { get; set; } = 1.0;

    [DoubleSetting("{GemWidth}", MinValue = 0.0, MaxValue = 1000.0, Precision = 2)]
    public double Width { get; set; } = 1.0;

    [DoubleSetting("{GemDepth}", MinValue = 0.0, MaxValue = 1000.0, Precision = 2)]
    public double Depth { get; set; } = 1.0;

    [BoolSetting("{BlockMode}")]
    public bool BlockMode { get; set; } = true;
}
