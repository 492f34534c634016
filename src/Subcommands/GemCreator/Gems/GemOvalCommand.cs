using LorleLix.Subcommands.GemCreator.Base;

namespace LorleLix.Subcommands.GemCreator.Gems
{
    /// <summary>
    /// Command class for Oval gem.
    /// </summary>
    public class GemOvalCommand : GemCommandBase
    {
        /// <summary>
        /// A new generator is created on each access of the property.
        /// </summary>
        public override IGemGenerator GemGenerator => new GemOvalGenerator();

        public override string EnglishName => "JTGemOval";
    }
}
