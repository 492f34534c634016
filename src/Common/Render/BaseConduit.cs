/*
 * Base display conduit that draws feedback in red and sends both normal and zoom-extents
 * bounding-box requests to one abstract method, so subclasses report their extents once.
 */
using System.Drawing;
using Rhino.Display;

namespace LorleLix.Common.Render;

abstract class BaseConduit : DisplayConduit
{
    protected Color FeedbackColor
    {
        get { return Color.Red; }
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        CalculateBoundingBoxes(e);
    }

    protected override void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
    {
        CalculateBoundingBoxes(e);
    }

    protected abstract void CalculateBoundingBoxes(CalculateBoundingBoxEventArgs e);
}
