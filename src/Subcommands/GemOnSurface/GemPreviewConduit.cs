/*
 * Draws the placement preview: a valid PreviewCircle takes precedence and is drawn alone,
 * otherwise GemMesh is drawn as wires under CurrentTransform. The bounding-box calculation makes
 * the same choice, so whatever is drawn stays inside the view's clipping box.
 */
using LorleLix.Common.Render;
using Rhino.Display;
using Rhino.Geometry;

namespace LorleLix.Subcommands.GemOnSurface;

class GemPreviewConduit : BaseConduit
{
    public Transform CurrentTransform { get; set; } = Transform.Identity;
    public Mesh? GemMesh { get; set; }
    public Circle PreviewCircle { get; set; } = Circle.Unset;

    protected override void CalculateBoundingBoxes(CalculateBoundingBoxEventArgs e)
    {
        if (PreviewCircle.IsValid)
        {
            e.IncludeBoundingBox(PreviewCircle.BoundingBox);
            return;
        }
        if (this.GemMesh == null)
            return;
            var bbox = this.GemMesh.GetBoundingBox(false);
        // GemMesh is kept untransformed, so its box is moved the same way the draw call moves the
        // mesh.
        bbox.Transform(CurrentTransform);
        e.IncludeBoundingBox(bbox);
    }

    protected override void DrawOverlay(DrawEventArgs e)
    {
        if (PreviewCircle.IsValid)
        {
            e.Display.DrawCircle(PreviewCircle, FeedbackColor);
            return;
        }
        if (this.GemMesh == null)
            return;

        e.Display.PushModelTransform(CurrentTransform);
        e.Display.DrawMeshWires(this.GemMesh, FeedbackColor);
        // Popping restores the earlier model transform so later drawing is not affected.
        e.Display.PopModelTransform();
    }
}
