/*
 * Builds a trilliant gem as a Rhino mesh plus a girdle curve. GenerateGem first tries to get
 * vertex and face data from the native library through NativeBridge. If that call fails, throws,
 * or returns data that IsKernelValid rejects, it uses a hard-coded managed table instead. The
 * chosen kernel becomes a cleaned and faceted mesh. The girdle is then taken from the mesh's
 * longest naked edge or, for a closed mesh, from the horizontal section with the largest area.
 * CreateTransform turns requested dimensions into scale factors relative to the default sizes.
 */
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using LorleLix.Common.Geometry;
using LorleLix.Subcommands.GemCreator.Base;
using LorleLix.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LorleLix.Subcommands.GemCreator.Gems
{
    /// <summary>
    /// Every build method is static and the properties are constants, so no state is shared between
    /// calls. Each GenerateGem call rebuilds the kernel and the mesh from scratch.
    /// </summary>
    internal class GemTrilliantGenerator : IGemGenerator, IGeometryCreator
    {
        /// <summary>
        /// Default length L for Trilliant gem
        /// </summary>
        public double DefaultLength => 5.5;
        /// <summary>
        /// Default width W for Trilliant gem
        /// </summary>
        public double DefaultWidth => 5.5;
        /// <summary>
        /// Default height h for Trilliant gem
        /// </summary>
        public double DefaultDepth => 3.4;

        /// <summary>
        /// Name of Trilliant gem
        /// </summary>
        public string GeometryName => "gem_trilliant";

        /// <summary>
        /// The girdle is derived from the finished mesh, so any change to the cleanup steps in
        /// BuildMeshFromKernel also changes the girdle.
        /// </summary>
        public GemModel GenerateGem()
        {
            var mesh = BuildGemTrilliantMesh(ResolveGemTrilliantKernel());
            var girdle = BuildGemTrilliantGirdle(mesh);
            return new GemModel(mesh, girdle);
        }

        /// <summary>
        /// Native data is preferred, and the managed table is used only when the native path
        /// returns false. Both results go through EnsureValidGemTrilliantKernel, so native data
        /// that was read without error still has to pass the index and coordinate checks.
        /// </summary>
        private static GemTrilliantKernel ResolveGemTrilliantKernel()
        {
            if (TryBuildGemTrilliantKernelNative(out var nativeKernel))
            {
                return EnsureValidGemTrilliantKernel(nativeKernel);
            }

            return EnsureValidGemTrilliantKernel(BuildGemTrilliantKernelManaged());
        }

        /// <summary>
        /// Replaces any kernel that is null, empty, has a NaN or infinite coordinate, or has an
        /// out-of-range face index with the managed kernel, which is returned without being checked
        /// a second time.
        /// </summary>
        private static GemTrilliantKernel EnsureValidGemTrilliantKernel(GemTrilliantKernel kernel)
        {
            return IsKernelValid(kernel) ? kernel : BuildGemTrilliantKernelManaged();
        }

        private static Mesh BuildGemTrilliantMesh(GemTrilliantKernel kernel)
        {
            return BuildMeshFromKernel(kernel);
        }

        private static Curve BuildGemTrilliantGirdle(Mesh mesh)
        {
            return BuildGirdleCurveFromMesh(mesh);
        }

        private static GemTrilliantKernel BuildGemTrilliantKernelManaged()
        {
            return BuildManagedKernelFromExplicitData();
        }

        private static GemTrilliantKernel BuildManagedKernelFromExplicitData()
        {
            var kernel = new GemTrilliantKernel();
            // Faces refer to vertices by their zero-based position in Vertices, which comes from
            // the order of the AddVertex calls. Inserting, removing or reordering a vertex
            // therefore shifts the index of every later vertex used by the faces.
            AppendTrilliantVertices(kernel);
            AppendTrilliantFaces(kernel);

            return kernel;
        }

        private static void AppendTrilliantVertices(GemTrilliantKernel kernel)
        {
            AppendTrilliantVerticesPart1(kernel);
            AppendTrilliantVerticesPart2(kernel);
        }

        /// <summary>
        /// The coordinates are centred on the origin. Across the whole table, x and y run from
        /// -2.75 to 2.75 and z from -1.7 to 1.7, which gives spans of 5.5 and 3.4, the same values
        /// as DefaultLength, DefaultWidth and DefaultDepth.
        /// </summary>
        private static void AppendTrilliantVerticesPart1(GemTrilliantKernel kernel)
        {
            // This first vertex is index 0, and each later call takes the next index.
            AddVertex(kernel, 0.785, 2.2, 0.685);
            AddVertex(kernel, 0.0, 0.0, -1.427);
            AddVertex(kernel, 0.0, 2.75, 0.685);
            AddVertex(kernel, 1.463, 1.522, 0.705);
            AddVertex(kernel, 0.369, -0.212, -1.282);
            AddVertex(kernel, 2.013, 0.737, 0.705);
            AddVertex(kernel, 2.418, -0.132, 0.705);
            AddVertex(kernel, 0.0, -0.425, -1.7);
            AddVertex(kernel, 0.369, -0.638, -1.427);
            AddVertex(kernel, 2.666, -1.058, 0.685);
            AddVertex(kernel, 2.75, -2.013, 0.685);
            AddVertex(kernel, 1.881, -2.418, 0.685);
            AddVertex(kernel, 0.956, -2.666, 0.705);
            AddVertex(kernel, 0.0, -0.852, -1.282);
            AddVertex(kernel, 0.0, -2.75, 0.705);
            AddVertex(kernel, -0.956, -2.666, 0.705);
            AddVertex(kernel, -0.369, -0.638, -1.427);
            AddVertex(kernel, -1.881, -2.418, 0.685);
            AddVertex(kernel, -2.75, -2.013, 0.685);

            // This is index 19. Several of the vertices from here on repeat the x and y of the
            // points at z 0.685 or 0.705 but at z 0.815; for example, vertex 19 sits above vertex
            // 2. Quads such as (19, 20, 0, 2) join the two rows.
            AddVertex(kernel, 0.0, 2.75, 0.815);
            AddVertex(kernel, 0.784, 2.201, 0.815);
            AddVertex(kernel, 1.463, 1.522, 0.815);
            AddVertex(kernel, 2.013, 0.737, 0.815);
            AddVertex(kernel, 2.418, -0.132, 0.815);
            AddVertex(kernel, 2.666, -1.058, 0.815);
            AddVertex(kernel, 2.75, -2.013, 0.815);
            AddVertex(kernel, 0.473, 1.706, 1.349);
            AddVertex(kernel, -0.0, 1.385, 1.7);
            AddVertex(kernel, 0.65, 0.84, 1.7);
            AddVertex(kernel, 1.474, 0.424, 1.396);
            AddVertex(kernel, 1.035, 0.172, 1.7);
            AddVertex(kernel, 1.421, -0.495, 1.7);
            AddVertex(kernel, 2.082, -1.081, 1.349);
        }

        private static void AppendTrilliantVerticesPart2(GemTrilliantKernel kernel)
        {
            // Numbering continues at index 33. The last vertex added in this method is index 64,
            // which is the highest index any face uses.
            AddVertex(kernel, 1.568, -1.331, 1.7);
            AddVertex(kernel, 1.883, -2.418, 0.815);
            AddVertex(kernel, 1.611, -1.901, 1.348);
            AddVertex(kernel, 0.955, -2.666, 0.815);
            AddVertex(kernel, 0.0, -2.75, 0.815);
            AddVertex(kernel, 0.771, -1.621, 1.7);
            AddVertex(kernel, -0.001, -2.127, 1.396);
            AddVertex(kernel, -0.771, -1.621, 1.7);
            AddVertex(kernel, -0.0, -1.621, 1.7);
            AddVertex(kernel, -0.955, -2.666, 0.815);
            AddVertex(kernel, -1.611, -1.901, 1.348);
            AddVertex(kernel, -1.883, -2.418, 0.815);
            AddVertex(kernel, -2.75, -2.013, 0.815);
            AddVertex(kernel, -1.568, -1.331, 1.7);
            AddVertex(kernel, -2.666, -1.058, 0.685);
            AddVertex(kernel, -2.418, -0.132, 0.705);
            AddVertex(kernel, -0.369, -0.212, -1.282);
            AddVertex(kernel, -2.013, 0.737, 0.705);
            AddVertex(kernel, -1.462, 1.523, 0.705);
            AddVertex(kernel, -0.785, 2.2, 0.685);
            AddVertex(kernel, 0.0, -0.425, 1.7);
            AddVertex(kernel, -1.421, -0.495, 1.7);
            AddVertex(kernel, -1.035, 0.172, 1.7);
            AddVertex(kernel, -0.65, 0.84, 1.7);
            AddVertex(kernel, -2.083, -1.083, 1.348);
            AddVertex(kernel, -2.418, -0.132, 0.815);
            AddVertex(kernel, -2.667, -1.06, 0.815);
            AddVertex(kernel, -1.473, 0.426, 1.396);
            AddVertex(kernel, -2.013, 0.737, 0.815);
            AddVertex(kernel, -1.463, 1.522, 0.815);
            AddVertex(kernel, -0.472, 1.708, 1.348);
            AddVertex(kernel, -0.785, 2.2, 0.815);
        }

        private static void AppendTrilliantFaces(GemTrilliantKernel kernel)
        {
            AppendTrilliantFacesPart1(kernel);
            AppendTrilliantFacesPart2(kernel);
        }

        /// <summary>
        /// Three-index calls add triangles, stored with D = -1, and four-index calls add quads.
        /// Their windings are not all the same, but BuildMeshFromKernel later calls UnifyNormals,
        /// which makes neighbouring faces point consistently.
        /// </summary>
        private static void AppendTrilliantFacesPart1(GemTrilliantKernel kernel)
        {
            // For example, (0, 1, 2) is the triangle through the first three vertices added, while
            // (4, 7, 1, 3) a few lines below is a quad.
            AddFace(kernel, 0, 1, 2);
            AddFace(kernel, 3, 1, 0);
            AddFace(kernel, 4, 3, 5);
            AddFace(kernel, 6, 4, 5);
            AddFace(kernel, 4, 7, 1, 3);
            AddFace(kernel, 6, 8, 7, 4);
            AddFace(kernel, 6, 9, 8);
            AddFace(kernel, 9, 10, 8);
            AddFace(kernel, 10, 11, 8);
            AddFace(kernel, 11, 12, 8);
            AddFace(kernel, 12, 13, 7, 8);
            AddFace(kernel, 12, 14, 13);
            AddFace(kernel, 14, 15, 13);
            AddFace(kernel, 15, 16, 7, 13);
            AddFace(kernel, 15, 17, 16);
            AddFace(kernel, 17, 18, 16);
            AddFace(kernel, 19, 20, 0, 2);
            AddFace(kernel, 20, 21, 3, 0);
            AddFace(kernel, 21, 22, 5, 3);
            AddFace(kernel, 22, 23, 6, 5);
            AddFace(kernel, 24, 9, 6, 23);
            AddFace(kernel, 25, 10, 9, 24);
            AddFace(kernel, 20, 19, 26);
            AddFace(kernel, 26, 21, 20);
            AddFace(kernel, 27, 26, 19);
            AddFace(kernel, 26, 27, 28);
            AddFace(kernel, 29, 21, 26, 28);
            AddFace(kernel, 22, 21, 29);
            AddFace(kernel, 29, 23, 22);
            AddFace(kernel, 29, 28, 30, 31);
            AddFace(kernel, 32, 23, 29, 31);
            AddFace(kernel, 24, 23, 32);
            AddFace(kernel, 32, 25, 24);
            AddFace(kernel, 32, 31, 33);
            AddFace(kernel, 33, 25, 32);
            AddFace(kernel, 34, 11, 10, 25);
            AddFace(kernel, 25, 33, 35);
            AddFace(kernel, 34, 25, 35);
            AddFace(kernel, 36, 12, 11, 34);
            AddFace(kernel, 37, 14, 12, 36);
            AddFace(kernel, 35, 36, 34);
            AddFace(kernel, 38, 35, 33);
            AddFace(kernel, 39, 36, 35, 38);
            AddFace(kernel, 37, 36, 39);
            AddFace(kernel, 40, 39, 38, 41);
        }

        private static void AppendTrilliantFacesPart2(GemTrilliantKernel kernel)
        {
            AddFace(kernel, 42, 15, 14, 37);
            AddFace(kernel, 39, 42, 37);
            AddFace(kernel, 42, 39, 40, 43);
            AddFace(kernel, 43, 44, 42);
            AddFace(kernel, 44, 43, 45);
            AddFace(kernel, 40, 46, 43);
            AddFace(kernel, 46, 45, 43);
            AddFace(kernel, 17, 15, 42, 44);
            AddFace(kernel, 18, 17, 44, 45);
            AddFace(kernel, 16, 18, 47);
            AddFace(kernel, 16, 47, 48);
            AddFace(kernel, 48, 49, 7, 16);
            AddFace(kernel, 48, 50, 49);
            AddFace(kernel, 50, 51, 49);
            AddFace(kernel, 51, 1, 7, 49);
            AddFace(kernel, 1, 51, 52);
            AddFace(kernel, 2, 1, 52);
            AddFace(kernel, 53, 30, 28, 27);
            AddFace(kernel, 53, 33, 31, 30);
            AddFace(kernel, 53, 41, 38, 33);
            AddFace(kernel, 53, 46, 40, 41);
            AddFace(kernel, 54, 46, 53, 55);
            AddFace(kernel, 56, 55, 53, 27);
            AddFace(kernel, 57, 58, 59);
            AddFace(kernel, 56, 60, 54, 55);
            AddFace(kernel, 57, 45, 46);
            AddFace(kernel, 45, 57, 59);
            AddFace(kernel, 54, 57, 46);
            AddFace(kernel, 58, 57, 54, 60);
            AddFace(kernel, 60, 61, 58);
            AddFace(kernel, 60, 62, 61);
            AddFace(kernel, 56, 27, 63);
            AddFace(kernel, 62, 60, 56, 63);
            AddFace(kernel, 63, 27, 19);
            AddFace(kernel, 63, 64, 62);
            AddFace(kernel, 19, 64, 63);
            AddFace(kernel, 59, 47, 18, 45);
            AddFace(kernel, 58, 48, 47, 59);
            AddFace(kernel, 61, 50, 48, 58);
            AddFace(kernel, 62, 51, 50, 61);
            AddFace(kernel, 52, 51, 62, 64);
            AddFace(kernel, 19, 2, 52, 64);
        }

        /// <summary>
        /// Any exception thrown while querying sizes or building the native kernel is caught and
        /// reported as false, so the caller falls back to the managed table instead of failing.
        /// </summary>
        private static bool TryBuildGemTrilliantKernelNative(out GemTrilliantKernel kernel)
        {
            kernel = null;
            try
            {
                if (!TryGetGemTrilliantNativeBuildSizes(out var vertexCount, out var faceCount))
                {
                    return false;
                }

                return TryBuildGemTrilliantKernelNativeWithBuffers(vertexCount, faceCount, out kernel);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sizes are requested first so the unmanaged buffers can be allocated. The native data is
        /// rejected if the status is non-zero, if the vertex or face count is zero or less, or if
        /// the girdle point count is negative.
        /// </summary>
        private static bool TryGetGemTrilliantNativeBuildSizes(out int vertexCount, out int faceCount)
        {
            if (NativeBridge.NG_GetGemTrilliantKernelSizes(out vertexCount, out faceCount, out var girdlePointCount) != 0 ||
                vertexCount <= 0 ||
                faceCount <= 0 ||
                girdlePointCount < 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each buffer has room for count times the marshalled struct size. For example, 10
        /// reported vertices get 10 * SizeOf&lt;NativeGemVertex&gt;() bytes. The finally block
        /// frees both buffers on every exit, whether through an early return or through an
        /// exception that reaches the caller's catch.
        /// </summary>
        private static bool TryBuildGemTrilliantKernelNativeWithBuffers(int vertexCount, int faceCount, out GemTrilliantKernel kernel)
        {
            kernel = null;
            var vertexSize = Marshal.SizeOf<NativeGemVertex>();
            var faceSize = Marshal.SizeOf<NativeGemFace>();

            var vertexBuffer = Marshal.AllocHGlobal(vertexSize * vertexCount);
            var faceBuffer = Marshal.AllocHGlobal(faceSize * faceCount);

            try
            {
                // No girdle point buffer is supplied: the pointer is zero and the capacity is 0.
                // The returned counts are treated as the number of filled entries.
                var buildResult = NativeBridge.NG_BuildGemTrilliantKernel(
                    vertexBuffer,
                    vertexCount,
                    faceBuffer,
                    faceCount,
                    IntPtr.Zero,
                    0,
                    out var outVertexCount,
                    out var outFaceCount,
                    out var outGirdlePointCount);

                // The returned counts are checked against the capacities before any buffer is
                // read, because a count above vertexCount or faceCount would mean reading past the
                // allocated memory.
                if (!IsValidGemTrilliantNativeBuildOutput(buildResult, outVertexCount, outFaceCount, outGirdlePointCount, vertexCount, faceCount))
                {
                    return false;
                }

                var nativeKernel = new GemTrilliantKernel();
                if (!TryMarshalGemTrilliantNativeVertices(nativeKernel, vertexBuffer, vertexSize, outVertexCount))
                {
                    return false;
                }

                MarshalGemTrilliantNativeFaces(nativeKernel, faceBuffer, faceSize, outFaceCount);
                kernel = nativeKernel;
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(vertexBuffer);
                Marshal.FreeHGlobal(faceBuffer);
            }
        }

        private static bool IsValidGemTrilliantNativeBuildOutput(
            int buildResult,
            int outVertexCount,
            int outFaceCount,
            int outGirdlePointCount,
            int maxVertexCount,
            int maxFaceCount)
        {
            return buildResult == 0 &&
                   outVertexCount > 0 &&
                   outFaceCount > 0 &&
                   outGirdlePointCount >= 0 &&
                   outVertexCount <= maxVertexCount &&
                   outFaceCount <= maxFaceCount;
        }

        /// <summary>
        /// Each vertex is read at byte offset i * vertexSize. The loop stops at the first NaN or
        /// infinite coordinate and returns false, and the caller then discards the partly filled
        /// kernel.
        /// </summary>
        private static bool TryMarshalGemTrilliantNativeVertices(GemTrilliantKernel nativeKernel, IntPtr vertexBuffer, int vertexSize, int outVertexCount)
        {
            for (var i = 0; i < outVertexCount; i++)
            {
                var ptr = IntPtr.Add(vertexBuffer, i * vertexSize);
                var vertex = Marshal.PtrToStructure<NativeGemVertex>(ptr);
                if (!IsFinite(vertex.X) || !IsFinite(vertex.Y) || !IsFinite(vertex.Z))
                {
                    return false;
                }

                nativeKernel.Vertices.Add(vertex);
            }

            return true;
        }

        /// <summary>
        /// Face indices are copied here without any checks; out-of-range values are caught
        /// afterwards by HasValidTrilliantFaceIndices inside EnsureValidGemTrilliantKernel.
        /// </summary>
        private static void MarshalGemTrilliantNativeFaces(GemTrilliantKernel nativeKernel, IntPtr faceBuffer, int faceSize, int outFaceCount)
        {
            for (var i = 0; i < outFaceCount; i++)
            {
                var ptr = IntPtr.Add(faceBuffer, i * faceSize);
                var face = Marshal.PtrToStructure<NativeGemFace>(ptr);
                nativeKernel.Faces.Add(face);
            }
        }

        private static Mesh BuildMeshFromKernel(GemTrilliantKernel kernel)
        {
            var mesh = new Mesh();
            mesh.Vertices.UseDoublePrecisionVertices = true;

            for (var i = 0; i < kernel.Vertices.Count; i++)
            {
                var v = kernel.Vertices[i];
                mesh.Vertices.Add(v.X, v.Y, v.Z);
            }

            for (var i = 0; i < kernel.Faces.Count; i++)
            {
                var face = kernel.Faces[i];
                // A negative D marks a triangle, which matches the D = -1 set by the three-index
                // AddFace; any other D value makes a quad.
                if (face.D < 0)
                {
                    mesh.Faces.AddFace(face.A, face.B, face.C);
                }
                else
                {
                    mesh.Faces.AddFace(face.A, face.B, face.C, face.D);
                }
            }

            // CombineIdentical merges coincident vertices so faces share corners, and the culls
            // remove unused vertices and collapsed faces. Unweld, with an angle tolerance of 1e-3
            // radians, then splits the vertices between faces that meet at a crease so each facet
            // shades flat. Orientation is unified next, and AddPlanarNgons groups adjacent
            // coplanar faces into single ngons. Normals are recomputed after these changes, and
            // Compact removes anything left unused.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Vertices.CullUnused();
            mesh.Faces.CullDegenerateFaces();
            mesh.Unweld(1e-3, false);
            mesh.UnifyNormals();
            mesh.Ngons.AddPlanarNgons(1e-3);
            mesh.FaceNormals.ComputeFaceNormals();
            mesh.Normals.ComputeNormals();
            mesh.Compact();

            return mesh;
        }

        /// <summary>
        /// When the mesh has naked edges, the longest one is used, measured by total polyline
        /// length. Only a mesh with no naked edges falls back to sampling horizontal sections.
        /// </summary>
        private static Curve BuildGirdleCurveFromMesh(Mesh mesh)
        {
            Curve curve = null;
            var nakedEdges = mesh.GetNakedEdges();
            if (nakedEdges != null && nakedEdges.Length != 0)
            {
                var longestEdge = nakedEdges.OrderByDescending(x => x.Length).First();
                curve = new PolylineCurve(longestEdge);
            }
            else
            {
                curve = CreateGirdleFromMeshSections(mesh);
            }

            return curve;
        }

        /// <summary>
        /// A plain container filled by both the native and the managed path. Nothing is validated
        /// when entries are added; IsKernelValid does the checking later.
        /// </summary>
        private sealed class GemTrilliantKernel
        {
            public List<NativeGemVertex> Vertices { get; } = new List<NativeGemVertex>();
            public List<NativeGemFace> Faces { get; } = new List<NativeGemFace>();
        }

        /// <summary>
        /// The structure check runs first, so the later loops never receive a null kernel.
        /// </summary>
        private static bool IsKernelValid(GemTrilliantKernel kernel)
        {
            return HasValidTrilliantKernelStructure(kernel) &&
                   HasOnlyFiniteTrilliantVertices(kernel) &&
                   HasValidTrilliantFaceIndices(kernel);
        }

        private static bool HasValidTrilliantKernelStructure(GemTrilliantKernel kernel)
        {
            return kernel != null && kernel.Vertices.Count > 0 && kernel.Faces.Count > 0;
        }

        private static bool HasOnlyFiniteTrilliantVertices(GemTrilliantKernel kernel)
        {
            for (var i = 0; i < kernel.Vertices.Count; i++)
            {
                var v = kernel.Vertices[i];
                if (!IsFinite(v.X) || !IsFinite(v.Y) || !IsFinite(v.Z))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// D is checked only when it is non-negative, because any negative D marks a triangle. For
        /// example, with 65 vertices an index of 64 passes and an index of 65 fails.
        /// </summary>
        private static bool HasValidTrilliantFaceIndices(GemTrilliantKernel kernel)
        {
            for (var i = 0; i < kernel.Faces.Count; i++)
            {
                var face = kernel.Faces[i];
                if (!IsValidVertexIndex(face.A, kernel.Vertices.Count) ||
                    !IsValidVertexIndex(face.B, kernel.Vertices.Count) ||
                    !IsValidVertexIndex(face.C, kernel.Vertices.Count))
                {
                    return false;
                }

                if (face.D >= 0 && !IsValidVertexIndex(face.D, kernel.Vertices.Count))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsValidVertexIndex(int index, int vertexCount)
        {
            return index >= 0 && index < vertexCount;
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        private static void AddVertex(GemTrilliantKernel kernel, double x, double y, double z)
        {
            kernel.Vertices.Add(new NativeGemVertex { X = x, Y = y, Z = z });
        }

        private static void AddFace(GemTrilliantKernel kernel, int a, int b, int c)
        {
            kernel.Faces.Add(new NativeGemFace { A = a, B = b, C = c, D = -1 });
        }

        private static void AddFace(GemTrilliantKernel kernel, int a, int b, int c, int d)
        {
            kernel.Faces.Add(new NativeGemFace { A = a, B = b, C = c, D = d });
        }

        /// <summary>
        /// Each scale factor is the ratio of the requested size to the default. For example, a
        /// length of 11 gives 11 / 5.5 = 2 and a depth of 1.7 gives 1.7 / 3.4 = 0.5. Note that the
        /// width factor is passed to GemTransform.Create before the length factor.
        /// </summary>
        public Transform CreateTransform(Vector3d center, Vector3d up, double length, double width, double depth)
        {
            return GemTransform.Create(center, up, width / DefaultWidth, length / DefaultLength, depth / DefaultDepth);
        }

        /// <summary>
        /// Each call builds a fresh gem and returns the mesh at index 0 and the girdle at index 1.
        /// </summary>
        public GeometryBase[] CreateGeometry(Rhino.RhinoDoc doc)
        {
            var model = GenerateGem();
            return new GeometryBase[] { model.Mesh, model.Girdle };
        }

        /// <summary>
        /// Samples 321 horizontal planes through (0, 0, z), spaced evenly from the lowest to the
        /// highest z of the bounding box, with both ends included. For example, a z range of -1.7
        /// to 1.7 gives a step of 3.4 / 320 = 0.010625.
        /// </summary>
        private static Curve CreateGirdleFromMeshSections(Mesh mesh)
        {
            var bbox = mesh.GetBoundingBox(true);
            var minZ = bbox.Min.Z;
            var maxZ = bbox.Max.Z;
            var bestProfile = new Polyline();
            var found = false;
            var bestArea = 0.0;
            var bestLength = 0.0;

            for (var i = 0; i <= 320; i++)
            {
                var t = i / 320.0;
                var z = minZ + (maxZ - minZ) * t;
                var plane = new Plane(new Point3d(0.0, 0.0, z), Vector3d.ZAxis);
                var intersections = Intersection.MeshPlane(mesh, plane);
                if (intersections == null || intersections.Length == 0)
                {
                    continue;
                }

                foreach (var polyline in intersections)
                {
                    if (polyline.Count < 3)
                    {
                        continue;
                    }

                    var contour = new PolylineCurve(polyline);
                    // Closing is attempted because AreaMassProperties needs a closed curve; when
                    // it returns null, the area counts as 0. Only the closed copy is measured, and
                    // bestProfile keeps the original section polyline.
                    if (!contour.IsClosed)
                    {
                        contour.MakeClosed(1e-3);
                    }

                    var len = contour.GetLength();
                    var area = 0.0;
                    var areaProps = AreaMassProperties.Compute(contour);
                    if (areaProps != null)
                    {
                        area = Math.Abs(areaProps.Area);
                        areaProps.Dispose();
                    }

                    // A section replaces the current best only if its area is larger, or if its
                    // area is within 1e-9 of the best and its length is greater. For example, with
                    // a best area of 4.0 and length 8, a section with area 4.0 and length 9
                    // replaces it, but one with area 3.9 does not.
                    if (area <= bestArea && !(Math.Abs(area - bestArea) < 1e-9 && len > bestLength))
                    {
                        continue;
                    }

                    bestArea = area;
                    bestLength = len;
                    bestProfile = polyline;
                    found = true;
                }
            }

            if (found && bestProfile.Count >= 3)
            {
                return new PolylineCurve(bestProfile);
            }

            // When no section qualifies, the method returns a circle on the world XY plane at z 0
            // whose radius is half the larger bounding-box span; for example, spans of 5.5 by 5.5
            // give a radius of 2.75.
            var radius = Math.Max(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y) / 2.0;
            var fallback = new Circle(Plane.WorldXY, radius);
            return fallback.ToNurbsCurve();
        }
    }
}
