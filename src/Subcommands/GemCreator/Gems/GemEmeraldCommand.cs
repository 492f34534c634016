using LorleLix.Subcommands.GemCreator.Base;

namespace LorleLix.Subcommands.GemCreator.Gems;

/// <summary>
/// Command that generates an Emerald-cut gemstone.
/// </summary>
public class GemEmeraldCommand : GemCommandBase
{
    /// <summary>
    /// A new generator is created on every access.
    /// </summary>
    public override IGemGenerator GemGenerator => new GemEmeraldGenerator();

    public override string EnglishName => "JTGemEmerald";
}
