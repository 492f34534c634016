/*
 * Draws a list of curves and breps in red on the overlay, each displaced by one shared Transform.
 * It reports the transformed bounding boxes, so view extents match what is drawn. A null list
 * disables both; by default the list is empty and the transform is identity.
 */
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace LorleLix.Common.Render;

class PreviewConduit : BaseConduit
{
    public List<GeometryBase> Geometries { get; set; } = new List<GeometryBase>();
    public Transform Transform { get; set; } = Transform.Identity;

    protected override void DrawOverlay(DrawEventArgs e)
    {
        if (Geometries == null)
        {
            return;
        }

        // Every geometry is drawn through this transform, and the bounding boxes below take it too.
        e.Display.PushModelTransform(Transform);

        foreach (var geometry in Geometries)
        {
            switch (geometry)
            {
                case Curve curve:
                    e.Display.DrawCurve(curve, FeedbackColor);
                    break;
                case Brep brep:
                    e.Display.DrawBrepWires(brep, FeedbackColor);
                    break;
                default:
                    // Only curves and breps can be drawn; any other type stops the draw here,
                    // although CalculateBoundingBoxes still includes its box.
                    throw new System.NotImplementedException("Unsupported geometry for preview conduit");
            }
        }

        // Pops what was pushed above, so later drawing is not moved by this conduit's transform.
        e.Display.PopModelTransform();
    }

    protected override void CalculateBoundingBoxes(CalculateBoundingBoxEventArgs e)
    {
        if (Geometries == null)
        {
            return;
        }

        foreach (var geometry in Geometries)
        {
            // Takes the box of the geometry as moved by Transform, matching where DrawOverlay
            // draws it.
            e.IncludeBoundingBox(geometry.GetBoundingBox(Transform));
        }
    }
}
