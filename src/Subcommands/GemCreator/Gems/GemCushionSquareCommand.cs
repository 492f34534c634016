/*
 * Defines the JTGemCushionSquare command; each read of GemGenerator returns a new cushion-square
 * generator for the shared gem command base.
 */
using LorleLix.Subcommands.GemCreator.Base;

namespace LorleLix.Subcommands.GemCreator.Gems
{
    /// <summary>
    /// Command class for CushionSquare gem.
    /// </summary>
    public class GemCushionSquareCommand : GemCommandBase
    {
        public override IGemGenerator GemGenerator => new GemCushionSquareGenerator();

        public override string EnglishName => "JTGemCushionSquare";
    }
}
