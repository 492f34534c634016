/*
 * Each redraw rebuilds its circles from the public lists and properties that callers set. A
 * private iterator yields each circle with its colour: placed gems first, then placeholder
 * circles, then the cursor gem last. The bounding-box and overlay overrides walk that same
 * iterator, so if nothing changes between the two calls, the extents cover exactly the circles
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LorleLix.Common.Analysis;
using LorleLix.Common.Render;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace LorleLix.Subcommands.GemOnSurface;

/// <summary>
/// Draws the gems already placed with their clearance, the placeholder circles, and the gem or
/// circle under the cursor.
/// </summary>
class GemGizmoConduit : BaseConduit
{
    private static readonly Color GemColor = Color.Blue;
    private static readonly Color ClearanceColor = Color.Gray;
    private static readonly Color CircleColor = Color.Green;
    private static readonly Color HighlightColor = Color.Orange;

    public RhinoDoc Doc { get; set; }
    public GemInfo? CurrentGem { get; set; }
    public HashSet<Guid> HighlightedCircleIds { get; } = new();
    public List<GemInfo> PreviousGems { get; } = new();
    public List<GemInfo> PreviousCircles { get; } = new();

    /// <summary>
    /// In circle mode the cursor shows a plain circle, without a clearance ring.
    /// </summary>
    public bool IsCircleMode { get; set; }

    protected override void CalculateBoundingBoxes(CalculateBoundingBoxEventArgs e)
    {
        foreach (var (circle, _) in Circles())
        {
            e.IncludeBoundingBox(circle.BoundingBox);
        }
    }

    protected override void DrawOverlay(DrawEventArgs e)
    {
        foreach (var (circle, color) in Circles())
        {
            e.Display.DrawCircle(circle, color);
        }
    }

    private IEnumerable<(Circle circle, Color color)> Circles()
    {
        foreach (var gem in PreviousGems)
        {
            yield return (CircleOf(gem, 0), GemColor);
            // A gem whose offset radius is zero or negative gets no clearance ring.
            if (gem.OffsetRadius > 0)
                yield return (CircleOf(gem, gem.OffsetRadius), ClearanceColor);
        }

        foreach (var circle in PreviousCircles)
        {
            // A circle without a GemMeshId is never highlighted.
            var highlighted = circle.GemMeshId.HasValue && HighlightedCircleIds.Contains(circle.GemMeshId.Value);
            yield return (CircleOf(circle, 0), highlighted ? HighlightColor : CircleColor);
        }

        if (CurrentGem != null)
        {
            yield return (CircleOf(CurrentGem, 0), FeedbackColor);
            if (!IsCircleMode && CurrentGem.OffsetRadius > 0)
                yield return (CircleOf(CurrentGem, CurrentGem.OffsetRadius), ClearanceColor);
        }
    }

    /// <summary>
    /// The offset widens the radius on the gem's own plane: radius 1.5 with offset 0.3 gives a ring
    /// of radius 1.8 around the centre, square to the normal.
    /// </summary>
    private static Circle CircleOf(GemInfo gem, double offset) =>
        new Circle(new Plane(gem.Center, gem.Normal), gem.Radius + offset);
}
