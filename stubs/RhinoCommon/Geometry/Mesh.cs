// Stand-in for the CAD host's SDK: polygon meshes of triangles and quads with real operations
// (weld, unweld, compact, normals, planar ngons, naked edges, closest points, sections).
using System.Collections;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum MeshType
    {
        Render = 1,
    }

    /// <summary>A point on a mesh face: the face and the point's weights on the face's first three corners.</summary>
    public class MeshPoint
    {
        internal MeshPoint(int faceIndex, Point3d point, double[] weights)
        {
            FaceIndex = faceIndex;
            Point = point;
            Weights = weights;
        }

        internal int FaceIndex { get; }
        internal Point3d Point { get; }
        internal double[] Weights { get; }
    }

    public class MeshingParameters
    {
        internal MeshingParameters()
        {
        }

        /// <summary>
        /// Returns an object with no settings in this stub, unlike RhinoCommon, where it is a
        /// preset of coarse render-meshing settings.
        /// </summary>
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
    }

    public class Mesh : GeometryBase
    {
        internal readonly List<Point3d> points = new List<Point3d>();
        // Each face holds four corners; a triangle repeats its third corner.
        internal readonly List<int[]> faces = new List<int[]>();
        internal readonly List<Vector3f> normals = new List<Vector3f>();
        internal readonly List<Vector3d> faceNormals = new List<Vector3d>();
        internal readonly List<List<int>> ngons = new List<List<int>>();

        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
            Ngons = new MeshNgonList(this);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshNgonList Ngons { get; }
        public override bool IsValid => points.Count > 0 && faces.Count > 0;

        public void Append(Mesh other)
        {
            var offset = points.Count;
            var keepNormals = normals.Count == points.Count && other.normals.Count == other.points.Count;
            points.AddRange(other.points);
            faces.AddRange(other.faces.Select(f => f.Select(i => i + offset).ToArray()));
            if (keepNormals)
            {
                normals.AddRange(other.normals);
            }
            else
            {
                normals.Clear();
            }

            faceNormals.Clear();
            ngons.Clear();
        }

        public Mesh DuplicateMesh() => (Mesh)Duplicate();

        /// <summary>One mesh per face, a quad for each patch of the face's grid.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
            brep.faces.Select(face =>
            {
                // The meshing parameters are ignored here: each face becomes one quad per patch of
                // its surface grid, with no density or tolerance settings, whereas RhinoCommon
                // meshes the faces according to the parameters it is given.
                var mesh = new Mesh();
                var grid = face.Surface.Grid;
                foreach (var row in grid)
                {
                    mesh.points.AddRange(row);
                }

                var columns = grid[0].Length;
                for (int j = 0; j + 1 < grid.Count; j++)
                {
                    for (int i = 0; i + 1 < columns; i++)
                    {
                        mesh.Faces.AddFace(j * columns + i, j * columns + i + 1, (j + 1) * columns + i + 1, (j + 1) * columns + i);
                    }
                }

                return mesh;
            }).ToArray();

        public bool Compact()
        {
            Vertices.CullUnused();
            return true;
        }

        /// <summary>Gives faces meeting at a crease sharper than the angle their own copies of the shared vertices, and computes the vertex normals.</summary>
        public void Unweld(double angleToleranceRadians, bool modifyNormals)
        {
            // Vertices are grouped by position here, so separate vertices at one place on faces
            // that share an edge within the angle end up as a single vertex, unlike RhinoCommon's
            // unweld, which only splits vertices and never joins them.
            var topo = TopologyIds();
            var normalsOfFaces = faces.Select(FaceNormal).ToList();
            var newPoints = new List<Point3d>();
            var corners = faces.Select(f => (int[])f.Clone()).ToList();
            foreach (var group in Enumerable.Range(0, faces.Count)
                         .SelectMany(fi => faces[fi].Distinct().Select(v => (vertex: topo[v], face: fi)))
                         .GroupBy(x => x.vertex))
            {
                var incident = group.Select(x => x.face).Distinct().ToList();
                var cluster = Enumerable.Range(0, incident.Count).ToArray();
                int Find(int i) => cluster[i] == i ? i : cluster[i] = Find(cluster[i]);
                for (int i = 0; i < incident.Count; i++)
                {
                    for (int j = i + 1; j < incident.Count; j++)
                    {
                        if (ShareEdgeAt(incident[i], incident[j], group.Key, topo) &&
                            Angle(normalsOfFaces[incident[i]], normalsOfFaces[incident[j]]) <= angleToleranceRadians)
                        {
                            cluster[Find(i)] = Find(j);
                        }
                    }
                }

                var copies = new Dictionary<int, int>();
                for (int i = 0; i < incident.Count; i++)
                {
                    var root = Find(i);
                    if (!copies.TryGetValue(root, out var copy))
                    {
                        copy = newPoints.Count;
                        copies[root] = copy;
                        newPoints.Add(points[faces[incident[i]].First(v => topo[v] == group.Key)]);
                    }

                    var face = corners[incident[i]];
                    for (int c = 0; c < 4; c++)
                    {
                        if (topo[faces[incident[i]][c]] == group.Key)
                        {
                            face[c] = copy;
                        }
                    }
                }
            }

            points.Clear();
            points.AddRange(newPoints);
            faces.Clear();
            faces.AddRange(corners);
            ngons.Clear();
            // As in the host, the vertex normals follow the new creases.
            Normals.ComputeNormals();
        }

        /// <summary>Merges coincident vertices, keeping creases sharper than the angle split.</summary>
        public void Weld(double angleToleranceRadians)
        {
            Vertices.CombineIdentical(true, true);
            Unweld(angleToleranceRadians, false);
        }

        /// <summary>Turns faces so that neighbours agree in orientation; returns how many were turned.</summary>
        public int UnifyNormals()
        {
            var topo = TopologyIds();
            var edgeFaces = EdgeFaces(topo);
            var visited = new bool[faces.Count];
            var flipped = 0;
            for (int seed = 0; seed < faces.Count; seed++)
            {
                if (visited[seed])
                {
                    continue;
                }

                visited[seed] = true;
                var queue = new Queue<int>(new[] { seed });
                while (queue.Count > 0)
                {
                    var f = queue.Dequeue();
                    foreach (var (a, b) in DirectedEdges(faces[f], topo))
                    {
                        foreach (var g in edgeFaces[Key(a, b)].Where(g => !visited[g]))
                        {
                            visited[g] = true;
                            // A consistent neighbour runs the shared edge the other way.
                            if (DirectedEdges(faces[g], topo).Contains((a, b)))
                            {
                                Flip(g);
                                flipped++;
                            }

                            queue.Enqueue(g);
                        }
                    }
                }
            }

            faceNormals.Clear();
            return flipped;
        }

        /// <summary>The closed loops and open chains of edges used by one face only; null when there are none.</summary>
        public Polyline[] GetNakedEdges()
        {
            var topo = TopologyIds();
            var edgeFaces = EdgeFaces(topo);
            var naked = faces.SelectMany((f, i) => DirectedEdges(f, topo).Select(e => (e, i)))
                .Where(x => edgeFaces[Key(x.e.a, x.e.b)].Count == 1)
                .Select(x => x.e)
                .ToList();
            if (naked.Count == 0)
            {
                return null;
            }

            var position = new Dictionary<int, Point3d>();
            for (int i = 0; i < points.Count; i++)
            {
                position[topo[i]] = points[i];
            }

            return Chain(naked).Select(chain => new Polyline(chain.Select(id => position[id]))).ToArray();
        }

        public Point3d ClosestPoint(Point3d testPoint) => ClosestMeshPoint(testPoint, 0)?.Point ?? Point3d.Unset;

        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            MeshPoint best = null;
            var bestDistance = double.MaxValue;
            for (int fi = 0; fi < faces.Count; fi++)
            {
                foreach (var (a, b, c) in Triangles(faces[fi]))
                {
                    var (point, weights) = ClosestOnTriangle(testPoint, points[a], points[b], points[c]);
                    var d = point.DistanceTo(testPoint);
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        best = new MeshPoint(fi, point, Weigh(faces[fi], (a, b, c), weights));
                    }
                }
            }

            return maximumDistance > 0 && bestDistance > maximumDistance ? null : best;
        }

        /// <summary>The vertex normals interpolated at the point, or the face normal when there are none.</summary>
        public Vector3d NormalAt(MeshPoint meshPoint)
        {
            if (meshPoint == null)
            {
                return Vector3d.Unset;
            }

            var face = faces[meshPoint.FaceIndex];
            if (normals.Count != points.Count)
            {
                return FaceNormal(face);
            }

            var sum = Vector3d.Zero;
            for (int c = 0; c < 4; c++)
            {
                sum += ((Vector3d)normals[face[c]]) * meshPoint.Weights[c];
            }

            return sum.Unit();
        }

        internal override IEnumerable<Point3d> BoxPoints() => points;

        internal override void ApplyTransform(Transform xform)
        {
            for (int i = 0; i < points.Count; i++)
            {
                points[i] = xform * points[i];
            }

            for (int i = 0; i < normals.Count; i++)
            {
                var n = xform.TransformVector(normals[i]).Unit();
                normals[i] = new Vector3f(n.X, n.Y, n.Z);
            }

            if (xform.Determinant3 < 0)
            {
                for (int i = 0; i < faces.Count; i++)
                {
                    Flip(i);
                }
            }

            faceNormals.Clear();
        }

        internal override GeometryBase DuplicateCore()
        {
            var copy = new Mesh();
            copy.points.AddRange(points);
            copy.faces.AddRange(faces.Select(f => (int[])f.Clone()));
            copy.normals.AddRange(normals);
            copy.faceNormals.AddRange(faceNormals);
            copy.ngons.AddRange(ngons.Select(n => n.ToList()));
            return copy;
        }

        /// <summary>The triangles of each face, as corner indices.</summary>
        internal static IEnumerable<(int a, int b, int c)> Triangles(int[] face)
        {
            yield return (face[0], face[1], face[2]);
            if (face[3] != face[2])
            {
                yield return (face[0], face[2], face[3]);
            }
        }

        internal Vector3d FaceNormal(int[] face)
        {
            var corners = face[3] == face[2] ? face.Take(3).ToArray() : face;
            var sum = Vector3d.Zero;
            for (int i = 0; i < corners.Length; i++)
            {
                sum += Vector3d.Cross(new Vector3d(points[corners[i]]), new Vector3d(points[corners[(i + 1) % corners.Length]]));
            }

            return sum.Unit();
        }

        /// <summary>One id per vertex, the same for vertices at the same place.</summary>
        internal int[] TopologyIds()
        {
            var ids = new Dictionary<(long, long, long), int>();
            return points.Select(p =>
            {
                var key = PositionKey(p);
                if (!ids.TryGetValue(key, out var id))
                {
                    id = ids.Count;
                    ids[key] = id;
                }

                return id;
            }).ToArray();
        }

        internal static (long, long, long) PositionKey(Point3d p) =>
            ((long)Math.Round(p.X * 1e8), (long)Math.Round(p.Y * 1e8), (long)Math.Round(p.Z * 1e8));

        internal static IEnumerable<(int a, int b)> DirectedEdges(int[] face, int[] topo)
        {
            var corners = face[3] == face[2] ? face.Take(3).ToArray() : face;
            for (int i = 0; i < corners.Length; i++)
            {
                var a = topo[corners[i]];
                var b = topo[corners[(i + 1) % corners.Length]];
                if (a != b)
                {
                    yield return (a, b);
                }
            }
        }

        internal static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

        internal Dictionary<(int, int), List<int>> EdgeFaces(int[] topo)
        {
            var result = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < faces.Count; i++)
            {
                foreach (var (a, b) in DirectedEdges(faces[i], topo))
                {
                    if (!result.TryGetValue(Key(a, b), out var list))
                    {
                        result[Key(a, b)] = list = new List<int>();
                    }

                    list.Add(i);
                }
            }

            return result;
        }

        /// <summary>Joins edges end to end into chains of ids; a closed chain repeats its first id.</summary>
        internal static List<List<int>> Chain(List<(int a, int b)> edges)
        {
            var unused = edges.Select(e => (e.a, e.b)).ToList();
            var chains = new List<List<int>>();
            while (unused.Count > 0)
            {
                var (a, b) = unused[0];
                unused.RemoveAt(0);
                var chain = new List<int> { a, b };
                var grew = true;
                while (grew && chain[^1] != chain[0])
                {
                    grew = false;
                    var end = chain[^1];
                    var next = unused.FindIndex(e => e.a == end || e.b == end);
                    if (next >= 0)
                    {
                        var e = unused[next];
                        unused.RemoveAt(next);
                        chain.Add(e.a == end ? e.b : e.a);
                        grew = true;
                    }
                }

                grew = true;
                while (grew && chain[^1] != chain[0])
                {
                    grew = false;
                    var start = chain[0];
                    var previous = unused.FindIndex(e => e.a == start || e.b == start);
                    if (previous >= 0)
                    {
                        var e = unused[previous];
                        unused.RemoveAt(previous);
                        chain.Insert(0, e.a == start ? e.b : e.a);
                        grew = true;
                    }
                }

                chains.Add(chain);
            }

            return chains;
        }

        private void Flip(int faceIndex)
        {
            var f = faces[faceIndex];
            faces[faceIndex] = f[3] == f[2] ? new[] { f[0], f[2], f[1], f[1] } : new[] { f[0], f[3], f[2], f[1] };
        }

        private bool ShareEdgeAt(int f, int g, int vertex, int[] topo)
        {
            var edgesOfG = DirectedEdges(faces[g], topo).Select(e => Key(e.a, e.b)).ToHashSet();
            return DirectedEdges(faces[f], topo).Any(e => (e.a == vertex || e.b == vertex) && edgesOfG.Contains(Key(e.a, e.b)));
        }

        private static double Angle(Vector3d a, Vector3d b) => Math.Acos(Math.Clamp(a * b, -1, 1));

        private static double[] Weigh(int[] face, (int a, int b, int c) triangle, double[] weights)
        {
            var result = new double[4];
            var corners = new[] { triangle.a, triangle.b, triangle.c };
            for (int i = 0; i < 3; i++)
            {
                result[Array.IndexOf(face, corners[i])] += weights[i];
            }

            return result;
        }

        /// <summary>The closest point on a triangle and its barycentric weights.</summary>
        internal static (Point3d point, double[] weights) ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return (a, new[] { 1.0, 0, 0 });
            var bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return (b, new[] { 0, 1.0, 0 });
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                var v = d1 / (d1 - d3);
                return (a + ab * v, new[] { 1 - v, v, 0 });
            }

            var cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return (c, new[] { 0, 0, 1.0 });
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                var w = d2 / (d2 - d6);
                return (a + ac * w, new[] { 1 - w, 0, w });
            }

            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                var w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return (b + (c - b) * w, new[] { 0, 1 - w, w });
            }

            var denom = 1 / (va + vb + vc);
            double vv = vb * denom, ww = vc * denom;
            return (a + ab * vv + ac * ww, new[] { 1 - vv - ww, vv, ww });
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        private readonly Mesh mesh;

        internal MeshVertexList(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public int Count => mesh.points.Count;

        public Point3f this[int index] => new Point3f(mesh.points[index].X, mesh.points[index].Y, mesh.points[index].Z);

        /// <summary>Vertices are always kept in double precision here.</summary>
        public bool UseDoublePrecisionVertices { set { } }

        public int Add(double x, double y, double z)
        {
            mesh.points.Add(new Point3d(x, y, z));
            return mesh.points.Count - 1;
        }

        /// <summary>Merges vertices at the same place into one.</summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            // Both flags are ignored here, so vertices merge on position alone, unlike
            // RhinoCommon, where passing false for ignoreNormals merges only vertices whose
            // normals also match.
            var topo = mesh.TopologyIds();
            var first = new Dictionary<int, int>();
            for (int i = 0; i < topo.Length; i++)
            {
                first.TryAdd(topo[i], i);
            }

            var changed = first.Count != topo.Length;
            for (int f = 0; f < mesh.faces.Count; f++)
            {
                mesh.faces[f] = mesh.faces[f].Select(v => first[topo[v]]).ToArray();
            }

            CullUnused();
            return changed;
        }

        public int CullUnused()
        {
            var used = mesh.faces.SelectMany(f => f).Distinct().OrderBy(i => i).ToList();
            var removed = mesh.points.Count - used.Count;
            if (removed == 0)
            {
                return 0;
            }

            var map = new Dictionary<int, int>();
            for (int i = 0; i < used.Count; i++)
            {
                map[used[i]] = i;
            }

            var keepNormals = mesh.normals.Count == mesh.points.Count;
            var newPoints = used.Select(i => mesh.points[i]).ToList();
            var newNormals = keepNormals ? used.Select(i => mesh.normals[i]).ToList() : new List<Vector3f>();
            mesh.points.Clear();
            mesh.points.AddRange(newPoints);
            mesh.normals.Clear();
            mesh.normals.AddRange(newNormals);
            for (int f = 0; f < mesh.faces.Count; f++)
            {
                mesh.faces[f] = mesh.faces[f].Select(v => map[v]).ToArray();
            }

            return removed;
        }
    }

    public class MeshFaceList
    {
        private readonly Mesh mesh;

        internal MeshFaceList(Mesh mesh)
        {
            this.mesh = mesh;
        }

        internal int Count => mesh.faces.Count;

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(vertex1, vertex2, vertex3, vertex3);

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
        {
            mesh.faces.Add(new[] { vertex1, vertex2, vertex3, vertex4 });
            mesh.faceNormals.Clear();
            return mesh.faces.Count - 1;
        }

        /// <summary>Turns quads with a repeated corner into triangles and removes faces with fewer than three corners.</summary>
        public int CullDegenerateFaces()
        {
            var before = mesh.faces.Count;
            var kept = new List<int[]>();
            foreach (var face in mesh.faces)
            {
                var distinct = new List<int>();
                foreach (var v in face)
                {
                    if (distinct.Count == 0 || (distinct[^1] != v && !(distinct.Count == 3 && v == distinct[0])))
                    {
                        distinct.Add(v);
                    }
                }

                if (distinct.Count >= 2 && distinct[^1] == distinct[0])
                {
                    distinct.RemoveAt(distinct.Count - 1);
                }

                if (distinct.Distinct().Count() == distinct.Count && distinct.Count >= 3)
                {
                    kept.Add(distinct.Count == 3 ? new[] { distinct[0], distinct[1], distinct[2], distinct[2] } : distinct.ToArray());
                }
            }

            mesh.faces.Clear();
            mesh.faces.AddRange(kept);
            mesh.faceNormals.Clear();
            return before - kept.Count;
        }
    }

    public class MeshFaceNormalList
    {
        private readonly Mesh mesh;

        internal MeshFaceNormalList(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public bool ComputeFaceNormals()
        {
            mesh.faceNormals.Clear();
            mesh.faceNormals.AddRange(mesh.faces.Select(mesh.FaceNormal));
            return true;
        }
    }

    public class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        private readonly Mesh mesh;

        internal MeshVertexNormalList(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public int Count => mesh.normals.Count;

        public Vector3f this[int index] => mesh.normals[index];

        /// <summary>Each vertex normal is the average of the normals of the faces that use the vertex.</summary>
        public bool ComputeNormals()
        {
            var sums = new Vector3d[mesh.points.Count];
            foreach (var face in mesh.faces)
            {
                var normal = mesh.FaceNormal(face);
                foreach (var v in face.Distinct())
                {
                    sums[v] += normal;
                }
            }

            mesh.normals.Clear();
            mesh.normals.AddRange(sums.Select(s => s.Unit()).Select(n => new Vector3f(n.X, n.Y, n.Z)));
            return true;
        }

        public IEnumerator<Vector3f> GetEnumerator() => mesh.normals.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshNgonList
    {
        private readonly Mesh mesh;

        internal MeshNgonList(Mesh mesh)
        {
            this.mesh = mesh;
        }

        /// <summary>Groups edge-connected faces lying in one plane into ngons; returns how many were added.</summary>
        public int AddPlanarNgons(double planarTolerance)
        {
            var topo = mesh.TopologyIds();
            var edgeFaces = mesh.EdgeFaces(topo);
            var normals = mesh.faces.Select(mesh.FaceNormal).ToList();
            var assigned = new bool[mesh.faces.Count];
            mesh.ngons.Clear();
            for (int seed = 0; seed < mesh.faces.Count; seed++)
            {
                if (assigned[seed])
                {
                    continue;
                }

                var plane = new Plane(mesh.points[mesh.faces[seed][0]], normals[seed]);
                var group = new List<int> { seed };
                assigned[seed] = true;
                for (int i = 0; i < group.Count; i++)
                {
                    foreach (var (a, b) in Mesh.DirectedEdges(mesh.faces[group[i]], topo))
                    {
                        foreach (var g in edgeFaces[Mesh.Key(a, b)])
                        {
                            if (!assigned[g] && normals[g] * normals[seed] > 0 &&
                                mesh.faces[g].All(v => Math.Abs((mesh.points[v] - plane.Origin) * plane.ZAxis) <= planarTolerance))
                            {
                                assigned[g] = true;
                                group.Add(g);
                            }
                        }
                    }
                }

                if (group.Count > 1)
                {
                    mesh.ngons.Add(group);
                }
            }

            return mesh.ngons.Count;
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>The parameter on the line where it meets the plane; false when they are parallel.</summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            var direction = line.To - line.From;
            var along = direction * plane.ZAxis;
            lineParameter = 0;
            if (Math.Abs(along) < 1e-12)
            {
                return false;
            }

            lineParameter = ((plane.Origin - line.From) * plane.ZAxis) / along;
            return true;
        }

        /// <summary>The section polylines where the plane cuts the mesh.</summary>
        public static Polyline[] MeshPlane(Mesh mesh, Plane plane)
        {
            var topo = mesh.TopologyIds();
            double Side(int v)
            {
                var d = (mesh.points[v] - plane.Origin) * plane.ZAxis;
                return d == 0 ? 1e-300 : d;
            }

            var crossings = new Dictionary<(int, int), Point3d>();
            var segments = new List<(int a, int b)>();
            var ids = new Dictionary<(int, int), int>();
            int IdOf((int, int) edge) => ids.TryGetValue(edge, out var id) ? id : ids[edge] = ids.Count;
            foreach (var face in mesh.faces)
            {
                var corners = face[3] == face[2] ? face.Take(3).ToArray() : face;
                var hits = new List<int>();
                for (int i = 0; i < corners.Length; i++)
                {
                    int p = corners[i], q = corners[(i + 1) % corners.Length];
                    double dp = Side(p), dq = Side(q);
                    if ((dp > 0) == (dq > 0) || topo[p] == topo[q])
                    {
                        continue;
                    }

                    var edge = Mesh.Key(topo[p], topo[q]);
                    crossings[edge] = Point3d.Lerp(mesh.points[p], mesh.points[q], dp / (dp - dq));
                    hits.Add(IdOf(edge));
                }

                for (int i = 0; i + 1 < hits.Count; i += 2)
                {
                    segments.Add((hits[i], hits[i + 1]));
                }
            }

            if (segments.Count == 0)
            {
                // A plane that misses the mesh gives an empty array in this stub, unlike
                // RhinoCommon, which returns null when no intersection is found.
                return Array.Empty<Polyline>();
            }

            var positions = ids.ToDictionary(pair => pair.Value, pair => crossings[pair.Key]);
            return Mesh.Chain(segments).Select(chain => new Polyline(chain.Select(id => positions[id]))).ToArray();
        }
    }
}
