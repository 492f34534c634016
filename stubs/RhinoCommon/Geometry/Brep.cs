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
}
