/*
 * Draws the wires of an assignable mesh in red on the overlay and adds its bounding box to the
 * view extents; a null mesh draws nothing and adds no box.
 */
using Rhino.Display;
using Rhino.Geometry;

namespace LorleLix.Common.Render;

class MeshPreviewConduit : BaseConduit
{
    public Mesh Mesh { get; set; }

    protected override void DrawOverlay(DrawEventArgs e)
    {
        if (Mesh == null)
        {
            return;
        }

        e.Display.DrawMeshWires(Mesh, FeedbackColor);
    }

    protected override void CalculateBoundingBoxes(CalculateBoundingBoxEventArgs e)
    {
        if (Mesh == null)
        {
            return;
        }

        e.IncludeBoundingBox(Mesh.GetBoundingBox(false));
    }
}
