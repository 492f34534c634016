using Rhino.Geometry;

namespace LorleLix.Subcommands.GemCreator.Base;

/// <summary>
/// The generated gem: its body mesh and its outline (girdle) curve.
/// </summary>
public class GemModel
{
    /// <summary>
    /// Girdle may be null, so callers must check it before use.
    /// </summary>
    public GemModel(Mesh mesh, Curve? girdle)
    {
        Mesh = mesh;
        Girdle = girdle;
    }

    /// <summary>
    /// Gem body.
    /// </summary>
    public Mesh Mesh { get; }

    /// <summary>
    /// Gem outline (girdle).
    /// </summary>
    public Curve? Girdle { get; }
}
