// Stand-in for the CAD host's SDK: display conduits. Redrawing the views calls the bounding-box
// and draw overrides of every enabled conduit with a pipeline that records what was drawn; there
// is no renderer.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public abstract class DisplayConduit
    {
        private static readonly EnabledList<DisplayConduit> enabledConduits = new EnabledList<DisplayConduit>();

        public bool Enabled
        {
            get => enabledConduits.Contains(this);
            set => enabledConduits.Set(this, value);
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
        }

        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
        {
        }

        protected virtual void DrawForeground(DrawEventArgs e)
        {
        }

        protected virtual void DrawOverlay(DrawEventArgs e)
        {
        }

        /// <summary>Draws every enabled conduit into a new pipeline for the viewport.</summary>
        internal static DisplayPipeline DrawAll(RhinoViewport viewport)
        {
            var pipeline = new DisplayPipeline();
            foreach (var conduit in enabledConduits.Snapshot())
            {
                // The box each conduit fills is thrown away in this stub. In Rhino, the
                // bounding-box overrides widen the view's clipping and zoom-extents box, so here a
                // conduit that leaves its geometry out of the box still has it recorded.
                var box = new CalculateBoundingBoxEventArgs();
                conduit.CalculateBoundingBox(box);
                conduit.CalculateBoundingBoxZoomExtents(box);
                var args = new DrawEventArgs(pipeline, viewport);
                conduit.DrawForeground(args);
                conduit.DrawOverlay(args);
            }

            return pipeline;
        }
    }

    public class CalculateBoundingBoxEventArgs : EventArgs
    {
        internal CalculateBoundingBoxEventArgs()
        {
        }

        internal BoundingBox Box { get; private set; } = BoundingBox.Empty;

        public void IncludeBoundingBox(BoundingBox box)
        {
            var union = Box;
            union.Union(box);
            Box = union;
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport)
        {
            Display = display;
            Viewport = viewport;
        }

        public DisplayPipeline Display { get; }

        public RhinoViewport Viewport { get; }
    }

    public class DisplayMaterial
    {
        public Color Emission { internal get; set; }

        public double Transparency { internal get; set; }
    }

    public class DisplayPipelineAttributes
    {
        internal DisplayPipelineAttributes()
        {
        }
    }

    /// <summary>One thing a conduit drew: what kind, the geometry, its colour, and the model transform in force.</summary>
    internal sealed record Drawn(string Kind, object Geometry, Color Color, Transform ModelTransform);

    public sealed class DisplayPipeline
    {
        private readonly Stack<Transform> modelTransforms = new Stack<Transform>();

        internal DisplayPipeline()
        {
        }

        internal List<Drawn> Drawn { get; } = new List<Drawn>();

        public void PushModelTransform(Transform xform) => modelTransforms.Push(xform);

        public void PopModelTransform() => modelTransforms.Pop();

        public void DrawBrepWires(Brep brep, Color color) => Record("BrepWires", brep, color);

        public void DrawPoint(Point3d point) => Record("Point", point, Color.Black);

        /// <summary>
        /// The thickness is dropped here, unlike Rhino, which draws the line that many pixels wide.
        /// </summary>
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) => Record("Line", new Line(from, to), color);

        public void DrawMeshWires(Mesh mesh, Color color) => Record("MeshWires", mesh, color);

        public void DrawCurve(Curve curve, Color color) => Record("Curve", curve, color);

        public void DrawCircle(Circle circle, Color color) => Record("Circle", circle, color);

        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Record("MeshShaded", mesh, material?.Emission ?? Color.Empty);

        private void Record(string kind, object geometry, Color color)
        {
            if (geometry != null)
            {
                Drawn.Add(new Drawn(kind, geometry, color, modelTransforms.Count > 0 ? modelTransforms.Peek() : Transform.Identity));
            }
        }
    }
}
