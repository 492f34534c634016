using LorleLix.Subcommands.GemCreator.Base;

namespace LorleLix.Subcommands.GemCreator.Gems
{
    /// <summary>
    /// Command class for Trilliant gem.
    /// </summary>
    public class GemTrilliantCommand : GemCommandBase
    {
        /// <summary>
        /// A new generator is created on each access of the property.
        /// </summary>
        public override IGemGenerator GemGenerator => new GemTrilliantGenerator();

        public override string EnglishName => "JTGemTrilliant";
    }
}
