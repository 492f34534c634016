/*
 * Binds the JTGemMarquise command name to a marquise generator, created anew on every property
 * read.
 */
using LorleLix.Common;
using LorleLix.Subcommands.GemCreator.Base;

namespace LorleLix.Subcommands.GemCreator.Gems
{
	public class GemMarquiseCommand : GemCommandBase
	{
		public override IGemGenerator GemGenerator => new GemMarquiseGenerator();
		public override string EnglishName => "JTGemMarquise";
	}
}
