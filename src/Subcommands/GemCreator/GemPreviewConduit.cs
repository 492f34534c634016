using System.Drawing;
using LorleLix.Common.Render;
using LorleLix.Subcommands.GemCreator.Base;
using Rhino.Display;

namespace LorleLix.Subcommands.GemCreator;

class GemPreviewConduit : BaseConduit
{
    private static readonly Color PreviewColor = Color.Blue;

    public GemModel? Gem { get; set; }

    /// <summary>
    /// The girdle box, when the gem has a girdle, is included along with the mesh box so the curve
    /// is not clipped.
    /// </summary>
    protected override void CalculateBoundingBoxes(CalculateBoundingBoxEventArgs e)
    {
        if (Gem == null)
            return;

        e.IncludeBoundingBox(Gem.Mesh.GetBoundingBox(false));
        if (Gem.Girdle != null)
            e.IncludeBoundingBox(Gem.Girdle.GetBoundingBox(false));
    }

    protected override void DrawOverlay(DrawEventArgs e)
    {
        if (Gem == null)
            return;

        e.Display.DrawMeshWires(Gem.Mesh, PreviewColor);
        if (Gem.Girdle != null)
            e.Display.DrawCurve(Gem.Girdle, PreviewColor);
    }
}
