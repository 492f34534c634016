/*
 * Defines the JTGemCushion command, which supplies a new GemCushionGenerator each time
 * GemGenerator is read.
 */
using LorleLix.Subcommands.GemCreator.Base;
using Rhino;

namespace LorleLix.Subcommands.GemCreator.Gems;

public class GemCushionCommand : GemCommandBase
{
    public override string EnglishName => "JTGemCushion";

    public override IGemGenerator GemGenerator => new GemCushionGenerator();
}
