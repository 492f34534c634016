/*
 * Draws a translucent blue overlay over each object in the Highlight list and extends the view's
 * bounding box to include those objects. Each object is drawn from its render meshes. Block
 * instances are walked into their definition objects, with the instance transforms combined down
 * the nesting. Objects without render meshes fall back to their own mesh, brep or curve geometry.
 * The drawing path and the bounding-box path walk instances in the same way, and the report
 * command sets Highlight and Enabled from its selection and closing handlers.
 */
using System.Collections.Generic;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render.CustomRenderMeshes;
using LorleLix.Common.Render;
using LorleLix.Common.Storage;

namespace LorleLix.Subcommands.GemReport;

internal class GemReportConduit : BaseConduit
{
    private static readonly System.Drawing.Color HighlightColor = System.Drawing.Color.DodgerBlue;

    public List<(RhinoObject obj, GemData gem)> Highlight { get; set; }

    /// <summary>
    /// A null list and an empty list both count as no data.
    /// </summary>
    private bool HasData => Highlight is { Count: > 0 };

    protected override void DrawOverlay(DrawEventArgs e)
    {
        if (!HasData) return;

        foreach (var (obj, _) in Highlight)
            DrawObjectHighlight(e, obj, Transform.Identity);
    }

    protected override void CalculateBoundingBoxes(CalculateBoundingBoxEventArgs e)
    {
        if (!HasData) return;

        foreach (var (obj, _) in Highlight)
            IncludeObjectBoundingBox(e, obj, Transform.Identity);
    }

    /// <summary>
    /// Returns whether anything was drawn, so the instance path can tell whether any child produced
    /// a highlight.
    /// </summary>
    private bool DrawObjectHighlight(DrawEventArgs e, RhinoObject obj, Transform xform)
    {
        if (obj == null) return false;

        if (obj is InstanceObject instanceObject)
            return DrawInstanceHighlight(e, instanceObject, xform);

        var drew = false;
        var flags = (RenderMeshProvider.Flags)0;
        // Render meshes are requested for the current viewport. An object that yields no usable
        // mesh goes to the geometry fallback below.
        var renderMeshes = obj.RenderMeshes(MeshType.Render, new ViewportInfo(e.Viewport), null, ref flags, LorleLix.Instance, null);

        if (renderMeshes != null)
        {
            foreach (var renderMesh in renderMeshes)
            {
                var mesh = renderMesh?.Mesh;
                if (mesh == null)
                    continue;

                // The mesh is duplicated before transforming, so the object's own mesh is not
                // changed.
                var displayMesh = mesh.DuplicateMesh();
                if (!xform.IsIdentity)
                    displayMesh.Transform(xform);

                // Emission sets the highlight color, and a transparency of 0.25 lets the object
                // show through.
                e.Display.DrawMeshShaded(displayMesh, new DisplayMaterial { Emission = HighlightColor, Transparency = 0.25 });
                drew = true;
            }
        }

        if (drew)
            return true;

        return DrawGeometryFallbackHighlight(e, obj.Geometry, xform);
    }

    private bool DrawInstanceHighlight(DrawEventArgs e, InstanceObject instanceObject, Transform parentXform)
    {
        var definition = instanceObject.InstanceDefinition;
        var objects = definition?.GetObjects();
        if (objects == null || objects.Length == 0)
            return false;

        // For a block nested in a block, a child point is mapped by the inner instance transform
        // first and then by the outer one.
        var xform = parentXform * instanceObject.InstanceXform;
        var drew = false;

        // The |= operator keeps any true result, so one drawn child is enough for the instance to
        // count as drawn.
        foreach (var obj in objects)
            drew |= DrawObjectHighlight(e, obj, xform);

        return drew;
    }

    /// <summary>
    /// Only meshes, breps and curves are handled. Any other geometry returns false and gets no
    /// highlight.
    /// </summary>
    private bool DrawGeometryFallbackHighlight(DrawEventArgs e, GeometryBase geometry, Transform xform)
    {
        switch (geometry)
        {
            case Mesh mesh:
            {
                var meshToDraw = mesh.DuplicateMesh();
                if (!xform.IsIdentity)
                    meshToDraw.Transform(xform);

                e.Display.DrawMeshShaded(meshToDraw, new DisplayMaterial { Emission = HighlightColor, Transparency = 0.25 });
                return true;
            }
            case Brep brep:
            {
                // Breps are meshed again on every draw with fast render settings. These meshes are
                // newly created, so they are transformed in place without being duplicated.
                var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                if (meshes == null || meshes.Length == 0)
                    return false;

                foreach (var brepMesh in meshes)
                {
                    if (!xform.IsIdentity)
                        brepMesh.Transform(xform);

                    e.Display.DrawMeshShaded(brepMesh, new DisplayMaterial { Emission = HighlightColor, Transparency = 0.25 });
                }

                return true;
            }
            case Curve curve:
            {
                var curveToDraw = curve.DuplicateCurve();
                if (!xform.IsIdentity)
                    curveToDraw.Transform(xform);

                // Curves are drawn as lines in the highlight color rather than shaded.
                e.Display.DrawCurve(curveToDraw, HighlightColor);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Follows the same recursion and transform order as the drawing path, so the box covers
    /// exactly what gets highlighted.
    /// </summary>
    private void IncludeObjectBoundingBox(CalculateBoundingBoxEventArgs e, RhinoObject obj, Transform xform)
    {
        if (obj == null) return;

        if (obj is InstanceObject instanceObject)
        {
            var objects = instanceObject.InstanceDefinition?.GetObjects();
            if (objects == null || objects.Length == 0)
                return;

            var transform = xform * instanceObject.InstanceXform;
            foreach (var childObj in objects)
                IncludeObjectBoundingBox(e, childObj, transform);

            return;
        }

        var geometry = obj.Geometry;
        if (geometry == null) return;

        // GetBoundingBox(false) gives the fast box, which may be looser than the exact one. When a
        // transform is given, the box is computed for the transformed geometry.
        var bbox = xform.IsIdentity ? geometry.GetBoundingBox(false) : geometry.GetBoundingBox(xform);
        if (bbox.IsValid) e.IncludeBoundingBox(bbox);
    }
}
