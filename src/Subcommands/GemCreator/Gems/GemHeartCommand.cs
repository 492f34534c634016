using LorleLix.Subcommands.GemCreator.Base;

namespace LorleLix.Subcommands.GemCreator.Gems
{
    /// <summary>
    /// Command class for Heart gem.
    /// </summary>
    public class GemHeartCommand : GemCommandBase
    {
        /// <summary>
        /// A new generator is created on each access of the property.
        /// </summary>
        public override IGemGenerator GemGenerator => new GemHeartGenerator();

        public override string EnglishName => "JTGemHeart";
    }
}
