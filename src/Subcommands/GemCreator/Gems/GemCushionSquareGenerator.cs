/*
 * Builds a faceted cushion-square gem as a Rhino mesh plus a girdle curve, then exposes them as
 * document geometry and as a scaled placement transform. The vertex/face kernel comes from the
 * native library when it reports sane sizes and output, and otherwise from the hard-coded managed
 * tables. Any kernel that fails the finiteness and index checks is replaced by the managed one.
 * The kernel is turned into a cleaned, flat-shaded mesh with planar ngons. The girdle is taken
 * from the mesh's longest naked-edge loop, or else from the largest-area horizontal section, or
 * else from a bounding circle.
 */
using LorleLix.Common.Geometry;
using LorleLix.Licensing;
using LorleLix.Subcommands.GemCreator.Base;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace LorleLix.Subcommands.GemCreator.Gems;

internal class GemCushionSquareGenerator : IGemGenerator, IGeometryCreator
{
    /// <summary>
    /// Plain container for one kernel: positions indexed from zero, and faces whose A–D fields
    /// index into Vertices, with a negative D marking a triangle.
    /// </summary>
    private sealed class GemCushionSquareKernel
    {
        public List<NativeGemVertex> Vertices { get; } = [];
        public List<NativeGemFace> Faces { get; } = [];
    }

    /// <summary>
    /// The three defaults equal the extents of the managed vertex table: X and Y run from -2.85 to
    /// 2.85, giving 5.7, and Z runs from -1.910 to 1.840, giving 3.75. They also act as divisors in
    /// CreateTransform.
    /// </summary>
    public double DefaultLength => 5.7;

    public double DefaultWidth => 5.7;

    public double DefaultDepth => 3.75;

    public string GeometryName => "gem_cushionsquare";

    /// <summary>
    /// Order matters: the girdle is derived from the finished mesh, so it reflects the same cleaned
    /// geometry that is returned.
    /// </summary>
    public GemModel GenerateGem()
    {
        var mesh = BuildGemCushionSquareMesh(ResolveGemCushionSquareKernel());
        var girdle = BuildGemCushionSquareGirdle(mesh);
        return new GemModel(mesh, girdle);
    }

    private static GemCushionSquareKernel ResolveGemCushionSquareKernel()
    {
        // A native build that fails for any reason yields false and silently falls back to the
        // managed tables.
        var kernel = TryBuildGemCushionSquareKernelNative(out var nativeKernel)
            ? nativeKernel!
            : BuildGemCushionSquareKernelManaged();

        return EnsureValidGemCushionSquareKernel(kernel);
    }

    private static GemCushionSquareKernel EnsureValidGemCushionSquareKernel(GemCushionSquareKernel kernel)
    {
        // The native result is checked here, not only at marshaling time, because face indices
        // from the native buffers are never range-checked before this point.
        return IsKernelValid(kernel) ? kernel : BuildGemCushionSquareKernelManaged();
    }

    private static Mesh BuildGemCushionSquareMesh(GemCushionSquareKernel kernel)
    {
        return BuildMeshFromKernel(kernel);
    }

    private static Curve BuildGemCushionSquareGirdle(Mesh mesh)
    {
        return BuildGirdleCurveFromMesh(mesh);
    }

    private static GemCushionSquareKernel BuildGemCushionSquareKernelManaged()
    {
        return BuildManagedKernelFromExplicitData();
    }

    /// <summary>
    /// Vertices must be appended before faces, because AddFace stores raw positions in the Vertices
    /// list. The two vertex parts give 46 plus 40 entries, indices 0–85, and the face tables
    /// reference indices up to 85.
    /// </summary>
    private static GemCushionSquareKernel BuildManagedKernelFromExplicitData()
    {
        var kernel = new GemCushionSquareKernel();
        AppendCushionSquareVertices(kernel);
        AppendCushionSquareFaces(kernel);
        return kernel;
    }

    private static void AppendCushionSquareVertices(GemCushionSquareKernel kernel)
    {
        AppendCushionSquareVerticesPart1(kernel);
        AppendCushionSquareVerticesPart2(kernel);
    }

    /// <summary>
    /// Part 1 fills indices 0–45 and Part 2 continues from 46, so reordering or inserting a vertex
    /// shifts every later index used by the face tables.
    /// </summary>
    private static void AppendCushionSquareVerticesPart1(GemCushionSquareKernel kernel)
    {
        AddVertex(kernel, -1.865, 2.611, 0.789);
        AddVertex(kernel, -0.940, 2.790, 0.838);
        AddVertex(kernel, -1.631, 2.525, 0.095);
        AddVertex(kernel, -0.000, 2.850, 0.789);
        AddVertex(kernel, -0.000, 2.239, -0.421);
        AddVertex(kernel, -2.429, 2.429, 0.791);
        AddVertex(kernel, -0.940, 2.790, 0.938);
        AddVertex(kernel, -0.000, 2.850, 0.961);
        AddVertex(kernel, -1.865, 2.611, 0.961);
        AddVertex(kernel, -2.611, 1.865, 0.790);
        AddVertex(kernel, -1.454, 2.064, 1.601);
        AddVertex(kernel, -2.064, 1.454, 1.601);
        AddVertex(kernel, -1.457, 1.457, 1.840);
        AddVertex(kernel, -2.429, 2.429, 0.961);
        AddVertex(kernel, -2.611, 1.865, 0.961);
        AddVertex(kernel, -0.000, 0.675, -1.547);
        AddVertex(kernel, -2.556, 1.727, 0.152);
        AddVertex(kernel, -2.010, 2.045, -0.021);
        AddVertex(kernel, -0.675, 0.000, -1.547);
        AddVertex(kernel, -0.000, 0.000, -1.910);
        AddVertex(kernel, -2.239, 0.000, -0.421);
        AddVertex(kernel, -2.850, 0.000, 0.789);
        AddVertex(kernel, -2.790, 0.940, 0.838);
        AddVertex(kernel, -2.850, 0.000, 0.961);
        AddVertex(kernel, -2.790, 0.940, 0.938);
        AddVertex(kernel, -1.710, 0.000, 1.840);
        AddVertex(kernel, -1.865, -2.611, 0.789);
        AddVertex(kernel, -0.940, -2.790, 0.838);
        AddVertex(kernel, -1.631, -2.525, 0.095);
        AddVertex(kernel, -0.000, -2.850, 0.789);
        AddVertex(kernel, -0.000, -2.239, -0.421);
        AddVertex(kernel, -2.429, -2.429, 0.791);
        AddVertex(kernel, -0.940, -2.790, 0.938);
        AddVertex(kernel, -0.000, -2.850, 0.961);
        AddVertex(kernel, -1.865, -2.611, 0.961);
        AddVertex(kernel, -2.611, -1.865, 0.790);
        AddVertex(kernel, -1.454, -2.064, 1.601);
        AddVertex(kernel, -2.064, -1.454, 1.601);
        AddVertex(kernel, -1.457, -1.457, 1.840);
        AddVertex(kernel, -2.429, -2.429, 0.961);
        AddVertex(kernel, -2.611, -1.865, 0.961);
        AddVertex(kernel, -0.000, -0.675, -1.547);
        AddVertex(kernel, -2.556, -1.727, 0.152);
        AddVertex(kernel, -2.010, -2.045, -0.021);
        AddVertex(kernel, -2.790, -0.940, 0.838);
        AddVertex(kernel, -2.790, -0.940, 0.938);
    }

    private static void AppendCushionSquareVerticesPart2(GemCushionSquareKernel kernel)
    {
        // These continue numbering at 46. The last three entries become indices 83, 84 and 85, and
        // the Part 2 face lists refer to them.
        AddVertex(kernel, 1.865, 2.611, 0.789);
        AddVertex(kernel, 0.940, 2.790, 0.838);
        AddVertex(kernel, 1.631, 2.525, 0.095);
        AddVertex(kernel, 2.429, 2.429, 0.791);
        AddVertex(kernel, 0.940, 2.790, 0.938);
        AddVertex(kernel, 1.865, 2.611, 0.961);
        AddVertex(kernel, 2.611, 1.865, 0.790);
        AddVertex(kernel, 1.454, 2.064, 1.601);
        AddVertex(kernel, 2.064, 1.454, 1.601);
        AddVertex(kernel, 1.457, 1.457, 1.840);
        AddVertex(kernel, 2.429, 2.429, 0.961);
        AddVertex(kernel, 2.611, 1.865, 0.961);
        AddVertex(kernel, 2.556, 1.727, 0.152);
        AddVertex(kernel, 2.010, 2.045, -0.021);
        AddVertex(kernel, 0.675, 0.000, -1.547);
        AddVertex(kernel, 2.239, 0.000, -0.421);
        AddVertex(kernel, 2.850, 0.000, 0.789);
        AddVertex(kernel, 2.790, 0.940, 0.838);
        AddVertex(kernel, 2.850, 0.000, 0.961);
        AddVertex(kernel, 2.790, 0.940, 0.938);
        AddVertex(kernel, 1.710, 0.000, 1.840);
        AddVertex(kernel, 1.865, -2.611, 0.789);
        AddVertex(kernel, 0.940, -2.790, 0.838);
        AddVertex(kernel, 1.631, -2.525, 0.095);
        AddVertex(kernel, 2.429, -2.429, 0.791);
        AddVertex(kernel, 0.940, -2.790, 0.938);
        AddVertex(kernel, 1.865, -2.611, 0.961);
        AddVertex(kernel, 2.611, -1.865, 0.790);
        AddVertex(kernel, 1.454, -2.064, 1.601);
        AddVertex(kernel, 2.064, -1.454, 1.601);
        AddVertex(kernel, 1.457, -1.457, 1.840);
        AddVertex(kernel, 2.429, -2.429, 0.961);
        AddVertex(kernel, 2.611, -1.865, 0.961);
        AddVertex(kernel, 2.556, -1.727, 0.152);
        AddVertex(kernel, 2.010, -2.045, -0.021);
        AddVertex(kernel, 2.790, -0.940, 0.838);
        AddVertex(kernel, 2.790, -0.940, 0.938);
        AddVertex(kernel, -0.000, 1.710, 1.840);
        AddVertex(kernel, -0.000, -1.710, 1.840);
        AddVertex(kernel, -0.000, 0.000, 1.840);
    }

    private static void AppendCushionSquareFaces(GemCushionSquareKernel kernel)
    {
        AppendCushionSquareFacesPart1(kernel);
        AppendCushionSquareFacesPart2(kernel);
    }

    private static void AppendCushionSquareFacesPart1(GemCushionSquareKernel kernel)
    {
        // Each face lists existing vertex indices. Three-index calls become triangles and
        // four-index calls become quads, and the winding order is later reconciled by
        // UnifyNormals.
        AddFace(kernel, 1, 6, 7, 3);
        AddFace(kernel, 6, 1, 0, 8);
        AddFace(kernel, 6, 8, 10);
        AddFace(kernel, 10, 7, 6);
        AddFace(kernel, 11, 12, 10, 13);
        AddFace(kernel, 13, 10, 8);
        AddFace(kernel, 13, 14, 11);
        AddFace(kernel, 13, 8, 0, 5);
        AddFace(kernel, 14, 13, 5, 9);
        AddFace(kernel, 2, 4, 15);
        AddFace(kernel, 5, 0, 2);
        AddFace(kernel, 5, 16, 9);
        AddFace(kernel, 5, 2, 17, 16);
        AddFace(kernel, 2, 15, 17);
        AddFace(kernel, 16, 17, 18);
        AddFace(kernel, 19, 18, 17, 15);
        AddFace(kernel, 18, 20, 16);
        AddFace(kernel, 21, 23, 24, 22);
        AddFace(kernel, 24, 14, 9, 22);
        AddFace(kernel, 24, 11, 14);
        AddFace(kernel, 23, 11, 24);
        AddFace(kernel, 25, 12, 11);
        AddFace(kernel, 27, 29, 33, 32);
        AddFace(kernel, 32, 34, 26, 27);
        AddFace(kernel, 32, 36, 34);
        AddFace(kernel, 36, 32, 33);
        AddFace(kernel, 37, 39, 36, 38);
        AddFace(kernel, 39, 34, 36);
        AddFace(kernel, 39, 37, 40);
        AddFace(kernel, 39, 31, 26, 34);
        AddFace(kernel, 40, 35, 31, 39);
        AddFace(kernel, 28, 41, 30);
        AddFace(kernel, 31, 28, 26);
        AddFace(kernel, 31, 35, 42);
        AddFace(kernel, 31, 42, 43, 28);
        AddFace(kernel, 28, 43, 41);
        AddFace(kernel, 42, 18, 43);
        AddFace(kernel, 19, 41, 43, 18);
        AddFace(kernel, 18, 42, 20);
        AddFace(kernel, 21, 44, 45, 23);
        AddFace(kernel, 45, 44, 35, 40);
        AddFace(kernel, 45, 40, 37);
        AddFace(kernel, 23, 45, 37);
        AddFace(kernel, 25, 37, 38);
        AddFace(kernel, 11, 23, 37, 25);
        AddFace(kernel, 47, 3, 7, 50);
        AddFace(kernel, 50, 51, 46, 47);
        AddFace(kernel, 50, 53, 51);
        AddFace(kernel, 53, 50, 7);
        AddFace(kernel, 54, 56, 53, 55);
        AddFace(kernel, 56, 51, 53);
        AddFace(kernel, 56, 54, 57);
        AddFace(kernel, 56, 49, 46, 51);
        AddFace(kernel, 57, 52, 49, 56);
        AddFace(kernel, 48, 15, 4);
        AddFace(kernel, 49, 48, 46);
        AddFace(kernel, 49, 52, 58);
        AddFace(kernel, 49, 58, 59, 48);
        AddFace(kernel, 48, 59, 15);
        AddFace(kernel, 58, 60, 59);
        AddFace(kernel, 19, 15, 59, 60);
        AddFace(kernel, 60, 58, 61);
    }

    private static void AppendCushionSquareFacesPart2(GemCushionSquareKernel kernel)
    {
        // Faces here also use indices from Part 1, for example 19, 41 and 60, so both vertex parts
        // must already be present.
        AddFace(kernel, 62, 63, 65, 64);
        AddFace(kernel, 65, 63, 52, 57);
        AddFace(kernel, 65, 57, 54);
        AddFace(kernel, 64, 65, 54);
        AddFace(kernel, 66, 54, 55);
        AddFace(kernel, 68, 71, 33, 29);
        AddFace(kernel, 71, 68, 67, 72);
        AddFace(kernel, 71, 72, 74);
        AddFace(kernel, 74, 33, 71);
        AddFace(kernel, 75, 76, 74, 77);
        AddFace(kernel, 77, 74, 72);
        AddFace(kernel, 77, 78, 75);
        AddFace(kernel, 77, 72, 67, 70);
        AddFace(kernel, 78, 77, 70, 73);
        AddFace(kernel, 69, 30, 41);
        AddFace(kernel, 70, 67, 69);
        AddFace(kernel, 70, 79, 73);
        AddFace(kernel, 70, 69, 80, 79);
        AddFace(kernel, 69, 41, 80);
        AddFace(kernel, 79, 80, 60);
        AddFace(kernel, 19, 60, 80, 41);
        AddFace(kernel, 60, 61, 79);
        AddFace(kernel, 62, 64, 82, 81);
        AddFace(kernel, 82, 78, 73, 81);
        AddFace(kernel, 82, 75, 78);
        AddFace(kernel, 64, 75, 82);
        AddFace(kernel, 66, 76, 75);
        AddFace(kernel, 54, 66, 75, 64);
        AddFace(kernel, 10, 12, 83);
        AddFace(kernel, 36, 84, 38);
        AddFace(kernel, 53, 83, 55);
        AddFace(kernel, 74, 76, 84);
        AddFace(kernel, 83, 53, 7, 10);
        AddFace(kernel, 84, 36, 33, 74);
        AddFace(kernel, 25, 85, 83, 12);
        AddFace(kernel, 25, 38, 84, 85);
        AddFace(kernel, 66, 55, 83, 85);
        AddFace(kernel, 66, 85, 84, 76);
        AddFace(kernel, 2, 0, 1, 3);
        AddFace(kernel, 28, 29, 27, 26);
        AddFace(kernel, 48, 3, 47, 46);
        AddFace(kernel, 69, 67, 68, 29);
        AddFace(kernel, 2, 3, 48, 4);
        AddFace(kernel, 28, 30, 69, 29);
        AddFace(kernel, 21, 22, 9, 16);
        AddFace(kernel, 21, 42, 35, 44);
        AddFace(kernel, 62, 58, 52, 63);
        AddFace(kernel, 62, 81, 73, 79);
        AddFace(kernel, 16, 20, 42, 21);
        AddFace(kernel, 58, 62, 79, 61);
    }

    /// <summary>
    /// Wrapping the whole native attempt in a catch-all means missing native libraries or
    /// marshaling errors also end as false rather than propagating.
    /// </summary>
    private static bool TryBuildGemCushionSquareKernelNative(out GemCushionSquareKernel? kernel)
    {
        // Assigned first so the out value is defined on every false path, including the exception
        // path.
        kernel = null;

        try
        {
            if (!TryGetGemCushionSquareNativeBuildSizes(out var vertexCount, out var faceCount))
            {
                return false;
            }

            return TryBuildGemCushionSquareKernelNativeWithBuffers(vertexCount, faceCount, out kernel);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetGemCushionSquareNativeBuildSizes(out int vertexCount, out int faceCount)
    {
        // A zero status means success. The girdle point count is only required to be non-negative,
        // because no girdle points are ever requested.
        return NativeBridge.NG_GetGemCushionSquareKernelSizes(out vertexCount, out faceCount, out var girdlePointCount) == 0
            && vertexCount > 0
            && faceCount > 0
            && girdlePointCount >= 0;
    }

    private static bool TryBuildGemCushionSquareKernelNativeWithBuffers(
        int vertexCount,
        int faceCount,
        out GemCushionSquareKernel? kernel)
    {
        kernel = null;

        // Marshal.SizeOf gives the unmanaged size of each struct, which sets both the buffer sizes
        // and the stride used later to read element i.
        var vertexSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeGemVertex>();
        var faceSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeGemFace>();
        // Buffers are sized from the counts the native side reported, for example vertexCount ×
        // vertexSize bytes, and the build call is told those same capacities.
        var vertexBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(vertexSize * vertexCount);
        var faceBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(faceSize * faceCount);

        try
        {
            // A null girdle buffer with capacity 0 is passed, so no girdle points are copied back;
            // the girdle curve is instead derived from the mesh.
            var status = NativeBridge.NG_BuildGemCushionSquareKernel(
                vertexBuffer,
                vertexCount,
                faceBuffer,
                faceCount,
                IntPtr.Zero,
                0,
                out var outVertexCount,
                out var outFaceCount,
                out var outGirdlePointCount);

            // Reported counts must be positive and must not exceed the capacities passed in;
            // otherwise the read loops below would run past the allocated memory.
            if (!IsValidGemCushionSquareNativeBuildOutput(
                    status,
                    outVertexCount,
                    outFaceCount,
                    outGirdlePointCount,
                    vertexCount,
                    faceCount))
            {
                return false;
            }

            var nativeKernel = new GemCushionSquareKernel();
            // Vertices are read first, and a single non-finite coordinate aborts the native kernel
            // so the managed data is used instead.
            if (!TryMarshalGemCushionSquareNativeVertices(
                    nativeKernel,
                    vertexBuffer,
                    vertexSize,
                    outVertexCount))
            {
                return false;
            }

            MarshalGemCushionSquareNativeFaces(
                nativeKernel,
                faceBuffer,
                faceSize,
                outFaceCount);

            kernel = nativeKernel;
            return true;
        }
        finally
        {
            // The finally block releases both unmanaged buffers on success, on early return and on
            // exception. This works because PtrToStructure has already copied each element into a
            // managed struct.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(vertexBuffer);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(faceBuffer);
        }
    }

    private static bool IsValidGemCushionSquareNativeBuildOutput(
        int buildResult,
        int outVertexCount,
        int outFaceCount,
        int outGirdlePointCount,
        int maxVertexCount,
        int maxFaceCount)
    {
        // buildResult must be exactly 0. For example, a status of 0 with outVertexCount 90 against
        // a capacity of 86 is rejected.
        return buildResult == 0
            && outVertexCount > 0
            && outFaceCount > 0
            && outGirdlePointCount >= 0
            && outVertexCount <= maxVertexCount
            && outFaceCount <= maxFaceCount;
    }

    private static bool TryMarshalGemCushionSquareNativeVertices(
        GemCushionSquareKernel nativeKernel,
        IntPtr vertexBuffer,
        int vertexSize,
        int outVertexCount)
    {
        for (var i = 0; i < outVertexCount; i++)
        {
            // Element i is read at base + i × vertexSize. For example, i = 2 reads starting two
            // strides past the buffer start.
            var vertex = System.Runtime.InteropServices.Marshal.PtrToStructure<NativeGemVertex>(
                IntPtr.Add(vertexBuffer, i * vertexSize));

            if (!IsFinite(vertex.X) || !IsFinite(vertex.Y) || !IsFinite(vertex.Z))
            {
                return false;
            }

            nativeKernel.Vertices.Add(vertex);
        }

        return true;
    }

    private static void MarshalGemCushionSquareNativeFaces(
        GemCushionSquareKernel nativeKernel,
        IntPtr faceBuffer,
        int faceSize,
        int outFaceCount)
    {
        for (var i = 0; i < outFaceCount; i++)
        {
            // Faces are copied as-is; index validity is checked later by IsKernelValid.
            var face = System.Runtime.InteropServices.Marshal.PtrToStructure<NativeGemFace>(
                IntPtr.Add(faceBuffer, i * faceSize));
            nativeKernel.Faces.Add(face);
        }
    }

    private static Mesh BuildMeshFromKernel(GemCushionSquareKernel kernel)
    {
        var mesh = new Mesh();
        // Keeps coordinates as doubles instead of single-precision floats, so the kernel values
        // are not rounded on insertion.
        mesh.Vertices.UseDoublePrecisionVertices = true;

        for (var i = 0; i < kernel.Vertices.Count; i++)
        {
            var vertex = kernel.Vertices[i];
            mesh.Vertices.Add(vertex.X, vertex.Y, vertex.Z);
        }

        for (var i = 0; i < kernel.Faces.Count; i++)
        {
            var face = kernel.Faces[i];

            // D < 0 is the triangle marker set by the three-index AddFace, so the same check must
            // stay in step with HasValidCushionSquareFaceIndices.
            if (face.D < 0)
            {
                mesh.Faces.AddFace(face.A, face.B, face.C);
            }
            else
            {
                mesh.Faces.AddFace(face.A, face.B, face.C, face.D);
            }
        }

        // Merges coincident vertices, such as those at the same position listed under both -0.000
        // and 0.000, so faces share vertices before cleanup and normal unification.
        mesh.Vertices.CombineIdentical(ignoreNormals: true, ignoreAdditional: true);
        // Then removes vertices no face uses and faces that collapsed, so later steps see only
        // real facets.
        mesh.Vertices.CullUnused();
        mesh.Faces.CullDegenerateFaces();
        // Splits shared vertices wherever adjacent faces differ by more than 0.001 rad. Each facet
        // then gets its own vertex normals, giving hard, flat-shaded edges.
        mesh.Unweld(angleToleranceRadians: 0.001, modifyNormals: false);
        // Makes face orientations consistent across the mesh, because the face tables do not
        // guarantee a single winding.
        mesh.UnifyNormals();
        // Groups adjacent coplanar faces within 0.001 into ngons, so a facet split into triangles
        // and quads is treated as one polygon.
        mesh.Ngons.AddPlanarNgons(0.001);
        mesh.FaceNormals.ComputeFaceNormals();
        mesh.Normals.ComputeNormals();
        // Normals are computed after all topology changes, and Compact then removes any leftover
        // unused slots.
        mesh.Compact();

        return mesh;
    }

    private static Curve BuildGirdleCurveFromMesh(Mesh mesh)
    {
        Curve? girdle = null;

        // A non-empty result means the mesh has open boundaries. The longest boundary polyline by
        // total length is taken as the girdle.
        var nakedEdges = mesh.GetNakedEdges();
        if (nakedEdges is { Length: > 0 })
        {
            girdle = new PolylineCurve(
                nakedEdges
                    .OrderByDescending(x => x.Length)
                    .First());
        }
        else
        {
            // For a mesh without naked edges, the girdle comes from horizontal slicing instead.
            girdle = CreateGirdleFromMeshSections(mesh);
        }

        return girdle;
    }

    private static bool IsKernelValid(GemCushionSquareKernel? kernel)
    {
        // The checks short-circuit, so the null-forgiving uses are reached only after the
        // structure check has confirmed kernel is not null.
        return HasValidCushionSquareKernelStructure(kernel)
            && HasOnlyFiniteCushionSquareVertices(kernel!)
            && HasValidCushionSquareFaceIndices(kernel!);
    }

    private static bool HasValidCushionSquareKernelStructure(GemCushionSquareKernel? kernel)
    {
        // A null kernel or an empty vertex or face list counts as invalid.
        return kernel != null && kernel.Vertices.Count > 0 && kernel.Faces.Count > 0;
    }

    private static bool HasOnlyFiniteCushionSquareVertices(GemCushionSquareKernel kernel)
    {
        for (var i = 0; i < kernel.Vertices.Count; i++)
        {
            var vertex = kernel.Vertices[i];
            if (!IsFinite(vertex.X) || !IsFinite(vertex.Y) || !IsFinite(vertex.Z))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A, B and C must always be in range. D is checked only when it is non-negative, so any
    /// negative D is accepted as a triangle.
    /// </summary>
    private static bool HasValidCushionSquareFaceIndices(GemCushionSquareKernel kernel)
    {
        for (var i = 0; i < kernel.Faces.Count; i++)
        {
            var face = kernel.Faces[i];
            if (!IsValidVertexIndex(face.A, kernel.Vertices.Count)
                || !IsValidVertexIndex(face.B, kernel.Vertices.Count)
                || !IsValidVertexIndex(face.C, kernel.Vertices.Count))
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
        // The valid range is [0, vertexCount). With the 86 managed vertices, 85 passes and 86
        // fails.
        return index >= 0 && index < vertexCount;
    }

    private static bool IsFinite(double value)
    {
        // Rejects NaN and both infinities; every other double, including zero and negative values,
        // is accepted.
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static void AddVertex(GemCushionSquareKernel kernel, double x, double y, double z)
    {
        kernel.Vertices.Add(new NativeGemVertex { X = x, Y = y, Z = z });
    }

    private static void AddFace(GemCushionSquareKernel kernel, int a, int b, int c)
    {
        // -1 in D is the sentinel that BuildMeshFromKernel reads as "triangle".
        kernel.Faces.Add(new NativeGemFace { A = a, B = b, C = c, D = -1 });
    }

    private static void AddFace(GemCushionSquareKernel kernel, int a, int b, int c, int d)
    {
        kernel.Faces.Add(new NativeGemFace { A = a, B = b, C = c, D = d });
    }

    public Transform CreateTransform(
        Vector3d center,
        Vector3d up,
        double length,
        double width,
        double depth)
    {
        // Each dimension is scaled relative to the defaults. For example, length 11.4 gives 11.4 /
        // 5.7 = 2, and depth 3.75 gives 1. The width ratio is passed before the length ratio.
        return GemTransform.Create(
            center,
            up,
            width / DefaultWidth,
            length / DefaultLength,
            depth / DefaultDepth);
    }

    public GeometryBase[] CreateGeometry(RhinoDoc doc)
    {
        // Every call regenerates the gem, including the native attempt, and returns the mesh
        // followed by the girdle curve.
        var generatedGem = GenerateGem();
        return [generatedGem.Mesh, generatedGem.Girdle];
    }

    private static Curve? CreateGirdleFromMeshSections(Mesh mesh)
    {
        // Uses the exact bounding box. With the managed data this is Z from -1.910 to 1.840 and
        // X/Y from -2.85 to 2.85.
        var bbox = mesh.GetBoundingBox(true);
        var minZ = bbox.Min.Z;
        var maxZ = bbox.Max.Z;

        var bestCurvePoints = new Polyline();
        var found = false;
        var bestArea = 0.0;
        var bestLength = 0.0;
        // The loop runs i = 0..320, giving 321 planes that include both the minimum and maximum Z.
        // With a Z range of 3.75 the step is 3.75 / 320 ≈ 0.0117, and i = 160 slices at -1.910 +
        // 1.875 = -0.035.
        const int planeCount = 320;

        for (var i = 0; i <= planeCount; i++)
        {
            var t = i / (double)planeCount;
            var z = minZ + (maxZ - minZ) * t;
            var plane = new Plane(new Point3d(0.0, 0.0, z), Vector3d.ZAxis);
            // A null or empty result means this plane misses the mesh, so the slice is skipped.
            var intersections = Intersection.MeshPlane(mesh, plane);
            if (intersections is not { Length: > 0 })
            {
                continue;
            }

            foreach (var polyline in intersections)
            {
                // Fewer than three points cannot enclose an area.
                if (polyline.Count < 3)
                {
                    continue;
                }

                var candidate = new PolylineCurve(polyline);
                if (!candidate.IsClosed)
                {
                    // An open section is closed within 1e-3 so AreaMassProperties can measure it.
                    // If Compute still returns null, the area stays 0.
                    candidate.MakeClosed(1e-3);
                }

                var candidateLength = candidate.GetLength();
                var candidateArea = 0.0;
                using (var mp = AreaMassProperties.Compute(candidate))
                {
                    if (mp is not null)
                    {
                        candidateArea = Math.Abs(mp.Area);
                    }
                }

                // The largest area wins. When areas differ by less than 1e-9, the longer curve
                // wins; for example, two sections of area 20.0 with lengths 17 and 18 keep the one
                // of length 18.
                if (candidateArea > bestArea || (Math.Abs(candidateArea - bestArea) < 1e-9 && candidateLength > bestLength))
                {
                    bestArea = candidateArea;
                    bestLength = candidateLength;
                    // The raw intersection polyline is stored, not the closed candidate curve.
                    bestCurvePoints = polyline;
                    found = true;
                }
            }
        }

        if (found && bestCurvePoints.Count >= 3)
        {
            return new PolylineCurve(bestCurvePoints);
        }

        // The last resort is a circle on world XY centred at the origin, with radius half the
        // larger X/Y extent. For the managed data that is 5.7 / 2 = 2.85.
        var maxRadius = Math.Max(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y) / 2.0;
        return new Circle(Plane.WorldXY, maxRadius).ToNurbsCurve();
    }
}
