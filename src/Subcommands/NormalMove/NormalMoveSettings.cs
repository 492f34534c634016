/*
 * Holds the single offset edited in the normal-move dialog, bounded to -10 through 10.
 */
using LorleLix.Common.Settings;
using LorleLix.Common.Localization;

namespace LorleLix.Subcommands.NormalMove
{
    public class NormalMoveSettings
    {
        [DoubleSetting("{NormalMoveOffset}", MinValue = -10, MaxValue = 10, Precision = 2)]
        public double Offset { get; set; } = 0;

    }
}
