using LorleLix.Subcommands.GemCreator.Base;

namespace LorleLix.Subcommands.GemCreator.Gems
{
    /// <summary>
    /// Command class for Pearshape gem.
    /// </summary>
    public class GemPearshapeCommand : GemCommandBase
    {
        /// <summary>
        /// A new generator is created on each access of the property.
        /// </summary>
        public override IGemGenerator GemGenerator => new GemPearshapeGenerator();

        public override string EnglishName => "JTGemPearshape";
    }
}
