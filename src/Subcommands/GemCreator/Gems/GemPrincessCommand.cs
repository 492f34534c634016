/*
 * Defines the JTGemPrincess command, which returns a new princess gem generator each time
 * GemGenerator is read.
 */
using LorleLix.Subcommands.GemCreator.Base;

namespace LorleLix.Subcommands.GemCreator.Gems
{
    public class GemPrincessCommand : GemCommandBase
    {
        public override IGemGenerator GemGenerator => new GemPrincessGenerator();
        public override string EnglishName => "JTGemPrincess";
    }
}
