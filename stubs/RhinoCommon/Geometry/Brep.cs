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

        /// <summary>A face here always runs as its surface does.</summary>
        public bool OrientationIsReversed => false;

        public Surface UnderlyingSurface() => Surface;
    }

    public enum LoftType
    {
        Normal = 0,
        Straight = 3,
    }

    public enum PipeCapMode
    {
        None = 0,
        Flat = 1,
        Round = 2,
    }

    public struct ComponentIndex
    {
    }

    public class VolumeMassProperties : IDisposable
    {
        private VolumeMassProperties(double volume)
        {
            Volume = volume;
        }

        public double Volume { get; }

        /// <summary>The volume enclosed by the brep's faces; null when it is not closed.</summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid)
            {
                return null;
            }

            var signed = brep.Triangles().Sum(t => new Vector3d(t.a) * Vector3d.Cross(new Vector3d(t.b), new Vector3d(t.c))) / 6;
            return new VolumeMassProperties(Math.Abs(signed));
        }

        public void Dispose()
        {
        }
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

        public BrepFaceList Faces => new BrepFaceList(faces);

        /// <summary>Whether every edge of the faces' patches is shared by exactly two of them.</summary>
        public bool IsSolid => NakedEdges().Count == 0 && faces.Count > 0;

        public Brep DuplicateBrep() => (Brep)Duplicate();

        public void Append(Brep other) => faces.AddRange(other.faces.Select(f => new BrepFace((Surface)f.Surface.Duplicate())));

        /// <summary>
        /// An empty body in this stub. In the host, Compact discards brep components that nothing
        /// references, but a brep here holds only its list of faces.
        /// </summary>
        public void Compact()
        {
        }

        /// <summary>Faces here meet by position alone, so there are no separate edges to join.</summary>
        public int JoinNakedEdges(double tolerance) => 0;

        /// <summary>
        /// The component index always comes back as its default value here. The host reports the
        /// brep component on which the closest point lies.
        /// </summary>
        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            ci = default;
            var best = faces.Select(f => (face: f, found: f.Surface.ClosestPoint(testPoint, out var u, out var v), u, v))
                .Select(x => (x.face, x.u, x.v, point: x.face.Surface.PointAt(x.u, x.v)))
                .OrderBy(x => x.point.DistanceToSquared(testPoint))
                .FirstOrDefault();
            closestPoint = best.face == null ? Point3d.Unset : best.point;
            (s, t) = (best.u, best.v);
            normal = best.face == null ? Vector3d.Unset : best.face.Surface.NormalAt(best.u, best.v);
            return best.face != null && (maximumDistance <= 0 || closestPoint.DistanceTo(testPoint) <= maximumDistance);
        }

        /// <summary>A grid through the curves, each sampled at the same parameters, with the start and end points as rows of their own.</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            // The loft type and the closed flag are ignored. Every loft here is one open grid
            // through the curves. The host builds straight sections for LoftType.Straight and,
            // when closed is set, lofts back to the first curve.
            var rows = curves.Select(c => Enumerable.Range(0, LoftSamples + 1).Select(i => c.PointAt(c.Domain.ParameterAt((double)i / LoftSamples))).ToArray()).ToList();
            if (rows.Count == 0)
            {
                return Array.Empty<Brep>();
            }

            if (start.IsValid)
            {
                rows.Insert(0, Enumerable.Repeat(start, LoftSamples + 1).ToArray());
            }

            if (end.IsValid)
            {
                rows.Add(Enumerable.Repeat(end, LoftSamples + 1).ToArray());
            }

            return rows.Count < 2 ? Array.Empty<Brep>() : new[] { new Brep(new[] { new NurbsSurface(rows.ToArray()) }) };
        }

        /// <summary>Puts the faces of all the breps into one.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            // The tolerance is ignored, and every face goes into a single brep whether or not the
            // faces touch. The host joins only along edges that meet within tolerance and can
            // return several separate breps.
            var joined = new Brep(Array.Empty<Surface>());
            foreach (var brep in brepsToJoin.Where(b => b != null))
            {
                joined.Append(brep);
            }

            return joined.faces.Count == 0 ? Array.Empty<Brep>() : new[] { joined };
        }

        /// <summary>Closes each planar loop of open edges with a fan; null when no loop is planar.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var capped = DuplicateBrep();
            var added = 0;
            foreach (var loop in Loops(NakedEdges()))
            {
                var centre = new Point3d(loop.Average(p => p.X), loop.Average(p => p.Y), loop.Average(p => p.Z));
                var normal = Vector3d.Zero;
                for (int i = 0; i + 1 < loop.Count; i++)
                {
                    normal += Vector3d.Cross(loop[i] - centre, loop[i + 1] - centre);
                }

                var plane = new Plane(centre, normal);
                if (!normal.Unitize() || loop.Any(p => Math.Abs((p - centre) * plane.ZAxis) > tolerance))
                {
                    continue;
                }

                // The cap runs the loop the other way round, so it faces like its neighbours.
                var rim = Enumerable.Reverse(loop).ToArray();
                capped.faces.Add(new BrepFace(new NurbsSurface(new[] { rim, rim.Select(_ => centre).ToArray() })));
                added++;
            }

            return added == 0 ? null : capped;
        }

        /// <summary>
        /// A tube of circles along the sampled rail, then the cap where the rail ends and the cap
        /// where it starts.
        /// </summary>
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            // Local blending, rail fitting and both tolerances are ignored here. The tube is
            // always a fixed grid of 49 rings of 49 points each.
            if (rail == null || radius <= 0)
            {
                return Array.Empty<Brep>();
            }

            var domain = rail.Domain;
            var along = Enumerable.Range(0, PipeSamples + 1).Select(i => domain.ParameterAt((double)i / PipeSamples)).ToList();
            var startTangent = rail.TangentAt(domain.T0);
            var side = startTangent.Perpendicular();
            Point3d[] Ring(Point3d centre, Vector3d tangent, double r)
            {
                var x = (side - tangent * (side * tangent)).Unit();
                var y = Vector3d.Cross(tangent, x);
                return Enumerable.Range(0, PipeSamples + 1)
                    .Select(i => centre + x * (r * Math.Cos(2 * Math.PI * i / PipeSamples)) + y * (r * Math.Sin(2 * Math.PI * i / PipeSamples)))
                    .ToArray();
            }

            Point3d[][] Cap(Point3d centre, Vector3d outward)
            {
                if (cap == PipeCapMode.Round)
                {
                    return Enumerable.Range(0, PipeSamples / 4 + 1).Select(k =>
                    {
                        var angle = Math.PI / 2 * k / (PipeSamples / 4);
                        return Ring(centre + outward * (radius * Math.Sin(angle)), outward, radius * Math.Cos(angle));
                    }).ToArray();
                }

                var ring = Ring(centre, outward, radius);
                return new[] { ring, ring.Select(_ => centre).ToArray() };
            }

            var tube = along.Select(t => Ring(rail.PointAt(t), rail.TangentAt(t), radius)).ToArray();
            var surfaces = new List<Surface> { new NurbsSurface(tube) };
            if (cap != PipeCapMode.None)
            {
                surfaces.Add(new NurbsSurface(Cap(rail.PointAt(domain.T1), rail.TangentAt(domain.T1))));
                // The start cap's rows run towards the tube, so it faces like the tube.
                surfaces.Add(new NurbsSurface(Cap(rail.PointAt(domain.T0), startTangent * -1).Reverse().ToArray()));
            }

            return new[] { new Brep(surfaces) };
        }

        private const int LoftSamples = 96;
        private const int PipeSamples = 48;

        /// <summary>The directed edges of the patches that no other patch shares, by position.</summary>
        internal List<(Point3d a, Point3d b)> NakedEdges()
        {
            var edges = new Dictionary<((long, long, long), (long, long, long)), (int count, Point3d a, Point3d b)>();
            foreach (var (a, b, c) in Triangles())
            {
                foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
                {
                    var (kp, kq) = (Mesh.PositionKey(p), Mesh.PositionKey(q));
                    if (kp == kq)
                    {
                        continue;
                    }

                    var key = kp.CompareTo(kq) < 0 ? (kp, kq) : (kq, kp);
                    edges[key] = edges.TryGetValue(key, out var found) ? (found.count + 1, found.a, found.b) : (1, p, q);
                }
            }

            return edges.Values.Where(e => e.count == 1).Select(e => (e.a, e.b)).ToList();
        }

        /// <summary>Follows directed edges head to tail into closed loops; a loop repeats its first point.</summary>
        private static List<List<Point3d>> Loops(List<(Point3d a, Point3d b)> edges)
        {
            var next = new Dictionary<(long, long, long), (Point3d a, Point3d b)>();
            foreach (var e in edges)
            {
                next[Mesh.PositionKey(e.a)] = e;
            }

            var loops = new List<List<Point3d>>();
            while (next.Count > 0)
            {
                var first = next.First().Value;
                var loop = new List<Point3d> { first.a };
                var current = first;
                while (next.Remove(Mesh.PositionKey(current.a)))
                {
                    loop.Add(current.b);
                    if (!next.TryGetValue(Mesh.PositionKey(current.b), out current))
                    {
                        break;
                    }
                }

                if (Mesh.PositionKey(loop[0]) == Mesh.PositionKey(loop[^1]) && loop.Count > 3)
                {
                    loops.Add(loop);
                }
            }

            return loops;
        }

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
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly List<BrepFace> faces;

        internal BrepFaceList(List<BrepFace> faces)
        {
            this.faces = faces;
        }

        public BrepFace this[int index] => faces[index];

        public void RemoveAt(int faceIndex) => faces.RemoveAt(faceIndex);

        public IEnumerator<BrepFace> GetEnumerator() => faces.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
