// Stand-in for the CAD host's SDK: GetPoint reads "x,y,z" (or "x,y") from the command line,
// projected onto what it is constrained to; an empty line is Nothing; Escape or the end of input
// is Cancel.
using System.Globalization;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    public class GetPoint : GetBaseClass
    {
        private Func<Point3d, Point3d> constraint = p => p;

        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;

        /// <summary>
        /// allowPickingPointOffObject is ignored, so each point is projected; in the host, true
        /// lets points off the object be picked.
        /// </summary>
        public bool Constrain(Surface surface, bool allowPickingPointOffObject)
        {
            constraint = p => surface.ClosestPoint(p, out var u, out var v) ? surface.PointAt(u, v) : p;
            return true;
        }

        /// <summary>
        /// wireDensity and faceIndex are ignored too, so the point goes to the whole Brep.
        /// </summary>
        public bool Constrain(Brep brep, int wireDensity, int faceIndex, bool allowPickingPointOffObject)
        {
            constraint = brep.ClosestPoint;
            return true;
        }

        public bool Constrain(Mesh mesh, bool allowPickingPointOffObject)
        {
            constraint = mesh.ClosestPoint;
            return true;
        }

        public bool ConstrainToConstructionPlane(bool throughBasePoint)
        {
            var plane = View().ActiveViewport.ConstructionPlane();
            constraint = plane.ClosestPoint;
            return true;
        }

        public GetResult Get()
        {
            return ReadAnswer(line =>
            {
                var values = line.Split(',').Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToList();
                if ((values.Count != 2 && values.Count != 3) || !values.All(double.IsFinite))
                {
                    RhinoApp.WriteLine($"Not a point: {line}");
                    return null;
                }

                PickedPoint = constraint(new Point3d(values[0], values[1], values.Count == 3 ? values[2] : 0));
                DynamicDraw?.Invoke(this, new GetPointDrawEventArgs(PickedPoint));
                return GetResult.Point;
            });
        }
    }

    public class GetPointDrawEventArgs : EventArgs
    {
        internal GetPointDrawEventArgs(Point3d currentPoint)
        {
            CurrentPoint = currentPoint;
        }

        public Point3d CurrentPoint { get; }
    }
}
