// Stand-in for the CAD host's SDK: surfaces and boundary representations without a geometry
// kernel. A surface is a grid of points with flat patches between them, parameterised by the grid
// (u along a row, v across the rows); a Brep is a set of faces, each on such a surface.
using System.Collections;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class Surface : GeometryBase
    {
        // grid[row][column]
        private protected Point3d[][] grid;

        internal Surface(Point3d[][] grid)
        {
            this.grid = grid;
        }

        internal IReadOnlyList<Point3d[]> Grid => grid;

        public Point3d PointAt(double u, double v) => GridPointAt(u, v);

        /// <summary>The normal of the patch at (u, v): the cross product of its u and v directions.</summary>
        public Vector3d NormalAt(double u, double v)
        {
            int columns = grid[0].Length, rows = grid.Length;
            int i = Math.Clamp((int)Math.Floor(u), 0, Math.Max(columns - 2, 0)), j = Math.Clamp((int)Math.Floor(v), 0, Math.Max(rows - 2, 0));
            var du = GridPointAt(i + 1, v) - GridPointAt(i, v);
            var dv = GridPointAt(u, j + 1) - GridPointAt(u, j);
            var normal = Vector3d.Cross(du, dv).Unit();
            if (normal.SquareLength > 0)
            {
                return normal;
            }

            // A patch that collapses to a point on one side takes its triangles' normal.
            var (a, b, c, _) = Triangles().Where(t => Vector3d.Cross(t.b - t.a, t.c - t.a).SquareLength > 1e-20)
                .OrderBy(t => t.uv.Sum(p => Math.Abs(p.u - u) + Math.Abs(p.v - v))).First();
            return Vector3d.Cross(b - a, c - a).Unit();
        }

        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var best = double.MaxValue;
            u = v = 0;
            foreach (var (a, b, c, uv) in Triangles())
            {
                var (point, weights) = Mesh.ClosestOnTriangle(testPoint, a, b, c);
                var d = point.DistanceToSquared(testPoint);
                if (d < best)
                {
                    best = d;
                    u = weights[0] * uv[0].u + weights[1] * uv[1].u + weights[2] * uv[2].u;
                    v = weights[0] * uv[0].v + weights[1] * uv[1].v + weights[2] * uv[2].v;
                }
            }

            return true;
        }

        public Brep ToBrep() => new Brep(new[] { (Surface)Duplicate() });

        public NurbsSurface ToNurbsSurface() => (NurbsSurface)DuplicateCore();

        internal Point3d GridPointAt(double u, double v)
        {
            int columns = grid[0].Length, rows = grid.Length;
            u = Math.Clamp(u, 0, columns - 1);
            v = Math.Clamp(v, 0, rows - 1);
            int i = Math.Min((int)Math.Floor(u), columns - 2), j = Math.Min((int)Math.Floor(v), rows - 2);
            i = Math.Max(i, 0);
            j = Math.Max(j, 0);
            double s = u - i, t = v - j;
            var bottom = Point3d.Lerp(grid[j][i], grid[j][Math.Min(i + 1, columns - 1)], s);
            var top = Point3d.Lerp(grid[Math.Min(j + 1, rows - 1)][i], grid[Math.Min(j + 1, rows - 1)][Math.Min(i + 1, columns - 1)], s);
            return Point3d.Lerp(bottom, top, t);
        }

        /// <summary>The patches as triangles, each with the grid parameters of its corners.</summary>
        internal IEnumerable<(Point3d a, Point3d b, Point3d c, (double u, double v)[] uv)> Triangles()
        {
            for (int j = 0; j + 1 < grid.Length; j++)
            {
                for (int i = 0; i + 1 < grid[j].Length; i++)
                {
                    yield return (grid[j][i], grid[j][i + 1], grid[j + 1][i + 1], new[] { (i * 1.0, j * 1.0), (i + 1.0, j * 1.0), (i + 1.0, j + 1.0) });
                    yield return (grid[j][i], grid[j + 1][i + 1], grid[j + 1][i], new[] { (i * 1.0, j * 1.0), (i + 1.0, j + 1.0), (i * 1.0, j + 1.0) });
                }
            }
        }

        internal override IEnumerable<Point3d> BoxPoints() => grid.SelectMany(row => row);

        internal override void ApplyTransform(Transform xform)
        {
            grid = grid.Select(row => row.Select(p => xform * p).ToArray()).ToArray();
        }

        internal override GeometryBase DuplicateCore() => new NurbsSurface(grid.Select(row => row.ToArray()).ToArray());
    }

    public class NurbsSurface : Surface
    {
        internal NurbsSurface(Point3d[][] grid)
            : base(grid)
        {
        }
    }

    public class BrepFace
    {
        internal BrepFace(Surface surface)
        {
            Surface = surface;
        }

        internal Surface Surface { get; }
    }

    public class Brep : GeometryBase
    {
        internal readonly List<BrepFace> faces = new List<BrepFace>();

        internal Brep(IEnumerable<Surface> surfaces)
        {
            faces.AddRange(surfaces.Select(s => new BrepFace(s)));
        }

        /// <summary>Every face's patches as triangles.</summary>
        internal IEnumerable<(Point3d a, Point3d b, Point3d c)> Triangles() =>
            faces.SelectMany(f => f.Surface.Triangles()).Select(t => (t.a, t.b, t.c));

        public BrepSurfaceList Surfaces => new BrepSurfaceList(faces.Select(f => f.Surface).ToList());

        public Point3d ClosestPoint(Point3d testPoint) =>
            faces.Select(f => f.Surface.ClosestPoint(testPoint, out var u, out var v) ? f.Surface.PointAt(u, v) : Point3d.Unset)
                .OrderBy(p => p.DistanceToSquared(testPoint)).FirstOrDefault(Point3d.Unset);

        internal override IEnumerable<Point3d> BoxPoints() => faces.SelectMany(f => f.Surface.BoxPoints());

        internal override void ApplyTransform(Transform xform)
        {
            foreach (var face in faces)
            {
                face.Surface.ApplyTransform(xform);
            }
        }

        internal override GeometryBase DuplicateCore() => new Brep(faces.Select(f => (Surface)f.Surface.Duplicate()));
    }

    /// <summary>A subdivision object, here only its control net: one quad or triangle per face.</summary>
    public class SubD : GeometryBase
    {
        private readonly Mesh controlNet;

        internal SubD(Mesh controlNet)
        {
            this.controlNet = controlNet;
        }

        /// <summary>One flat face per control-net face.</summary>
        public Brep ToBrep() => new Brep(controlNet.faces.Select(f => new NurbsSurface(new[]
        {
            new[] { controlNet.points[f[0]], controlNet.points[f[1]] },
            new[] { controlNet.points[f[3]], controlNet.points[f[2]] },
        })));

        internal override IEnumerable<Point3d> BoxPoints() => controlNet.BoxPoints();

        internal override void ApplyTransform(Transform xform) => controlNet.ApplyTransform(xform);

        internal override GeometryBase DuplicateCore() => new SubD(controlNet.DuplicateMesh());
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepSurfaceList : IEnumerable<Surface>
    {
        private readonly List<Surface> surfaces;

        internal BrepSurfaceList(List<Surface> surfaces)
        {
            this.surfaces = surfaces;
        }

        public IEnumerator<Surface> GetEnumerator() => surfaces.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
