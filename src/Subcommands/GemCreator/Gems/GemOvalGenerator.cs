/*
 * Builds a unit oval gem as a Rhino mesh plus a girdle curve, and supplies a transform that scales
 * it to the requested size. Vertex, face and girdle-ring data come first from a native library
 * through NativeBridge. The code falls back to a managed quarter table rotated into four copies
 * when the native call fails or its data fails validation. Both paths fill the same kernel object.
 * That kernel is then turned into a welded mesh with planar ngons and into a fitted circle or
 * closed polyline. CreateGeometry runs this whole chain anew on each call.
 */
using LorleLix.Common.Geometry;
using LorleLix.Licensing;
using LorleLix.Subcommands.GemCreator.Base;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LorleLix.Subcommands.GemCreator.Gems;

/// <summary>
/// Generates an Oval-shaped gemstone.
/// </summary>
class GemOvalGenerator : IGemGenerator, IGeometryCreator
{
    /// <summary>
    /// Default size of the placed stone. The unit model is round in plan with a diameter of about
    /// 1, so the oval proportion of about 1.5 : 1 (8.12 / 5.41) comes only from the different
    /// length and width given to CreateTransform.
    /// </summary>
    public double DefaultLength => 8.12;
    public double DefaultWidth => 5.41;
    public double DefaultDepth => 3.3;
    public string GeometryName => "gem_oval";

    public GemModel GenerateGem()
    {
        GemOvalKernel kernel;

        // Native data is used when available. A failed native attempt leaves nativeKernel null,
        // and the managed table is built instead.
        if (TryBuildGemOvalKernelNative(out GemOvalKernel nativeKernel))
            kernel = nativeKernel;
        else
            kernel = BuildGemOvalKernelManaged();

        // Validation applies to whichever kernel was chosen. A kernel with out-of-range face
        // indices or fewer than three girdle points is replaced by a freshly built managed kernel,
        // and that replacement is used without a second check.
        if (!IsKernelValid(kernel))
            kernel = BuildGemOvalKernelManaged();

        Mesh mesh = BuildMeshFromKernel(kernel);
        Curve girdle = BuildGirdleCurveFromKernel(kernel);

        return new GemModel(mesh, girdle);
    }

    /// <summary>
    /// Builds the kernel from one quarter of hard-coded unit data: 39 vertices running from the
    /// pavilion tip at Z = -0.44 through two girdle rows near Z = 0 up to the table at Z = 0.16,
    /// plus 22 quarter faces. The quarter is copied four times, giving 156 vertices and 88 faces.
    /// Six fan triangles and an 8-point girdle ring are then added.
    /// </summary>
    private static GemOvalKernel BuildGemOvalKernelManaged()
    {
        const double halfPI = Math.PI / 2.0;

        // -------------------------
        // 1) Quarter vertex/face data: pavilion, girdle and crown
        // -------------------------
        NativeGemVertex[] quarterVertices = new NativeGemVertex[]
        {
            new NativeGemVertex { X = 0.0, Y = 0.0, Z = -0.440 }, //0
            new NativeGemVertex { X = 0.0, Y = 0.097, Z = -0.363 }, //1
            new NativeGemVertex { X = 0.069, Y = 0.069, Z = -0.363 }, //2
            new NativeGemVertex { X = 0.097, Y = 0.0, Z = -0.363 }, //3
            new NativeGemVertex { X = 0.0, Y = 0.5, Z = ( -0.013 ) }, // Upper girdle # 4 (index=4)
            new NativeGemVertex { X = 0.098, Y = 0.49, Z = ( -0.005 ) },
            new NativeGemVertex { X = 0.191, Y = 0.462, Z = ( -0.013 ) },
            new NativeGemVertex { X = 0.278, Y = 0.416, Z = ( -0.005 ) },
            new NativeGemVertex { X = 0.354, Y = 0.354, Z = ( -0.013 ) },
            new NativeGemVertex { X = 0.416, Y =  0.278, Z = ( -0.005 ) },
            new NativeGemVertex { X = 0.462, Y = 0.191, Z =( -0.013 ) },
            new NativeGemVertex { X = 0.49, Y = 0.098, Z = ( -0.005 ) },
            new NativeGemVertex { X = 0.5, Y =  0.0, Z = ( -0.013 ) }, //12
            new NativeGemVertex { X = 0.0, Y = 0.5, Z = 0.013 },  // Lower girdle # 13 (index=13)
            new NativeGemVertex { X = 0.098, Y = 0.49, Z = 0.005 },
            new NativeGemVertex { X = 0.191, Y =  0.462, Z = 0.013 },
            new NativeGemVertex { X = 0.278, Y = 0.416, Z = 0.005 },
            new NativeGemVertex { X = 0.354, Y = 0.354, Z = 0.013 },
            new NativeGemVertex { X = 0.416, Y =  0.278, Z = 0.005 },
            new NativeGemVertex { X = 0.462, Y = 0.191, Z = 0.013 },
            new NativeGemVertex { X = 0.49, Y =  0.098, Z = 0.005 },
            new NativeGemVertex { X = 0.5, Y =  0.0, Z =  0.013 }, //21
            new NativeGemVertex { X = 0.0, Y = 0.372, Z = 0.12 }, // Crown Ap girdle # 22 (index=22)
            new NativeGemVertex { X = 0.263, Y = 0.263, Z = 0.12 },
            new NativeGemVertex { X = 0.372, Y =  0.0, Z =  0.120 },
            new NativeGemVertex { X = 0.263, Y = -0.263, Z =  0.120 },
            new NativeGemVertex { X =  0.0, Y =  -0.372, Z = 0.12 },
            new NativeGemVertex { X = -0.263, Y = -0.263, Z = 0.12 },
            new NativeGemVertex { X =  -0.372, Y =  0.0, Z =  0.12 },
            new NativeGemVertex { X = -0.263, Y =  0.263, Z = 0.12 },
            new NativeGemVertex { X = 0.109, Y =  0.263, Z = 0.16 }, // Crown Bo girdle # 30 (index=30)
            new NativeGemVertex { X = 0.263, Y =  0.109, Z = 0.16 },
            new NativeGemVertex { X = 0.263, Y = -0.109, Z = 0.16 },
            new NativeGemVertex { X =  0.109, Y =  -0.263, Z = 0.16 },
            new NativeGemVertex { X = -0.109, Y =  -0.263, Z = 0.16 },
            new NativeGemVertex { X = -0.263, Y = -0.109, Z = 0.16 },
            new NativeGemVertex { X = -0.263, Y =  0.109, Z = 0.16 },
            new NativeGemVertex { X = -0.109, Y =  0.263, Z = 0.16 },
            new NativeGemVertex { X =  0.0, Y = 0.0, Z = 0.16 } //38
        };

        // Face indices refer to quarterVertices within one quarter; D = -1 marks a triangle, any
        // other D makes a quad.
        NativeGemFace[] quarterFaces = new NativeGemFace[]
        {
            new NativeGemFace { A=0,  B=1,  C=6, D=2 },
            new NativeGemFace { A=0,  B=2,  C=10, D=3 },
            new NativeGemFace { A=1,  B=4,  C=5, D=6 },
            new NativeGemFace { A=2,  B=6,  C=7, D=8 },
            new NativeGemFace { A=2,  B=8,  C=9, D=10 },
            new NativeGemFace { A=3,  B=10,  C=11, D=12 },
            new NativeGemFace { A=4,  B=13,  C=14, D=5 },
            new NativeGemFace { A=5,  B=14,  C=15, D=6 },
            new NativeGemFace { A=6,  B=15,  C=16, D=7 },
            new NativeGemFace { A=7,  B=16,  C=17, D=8 },
            new NativeGemFace { A=8,  B=17,  C=18, D=9 },
            new NativeGemFace { A=9,  B=18,  C=19, D=10 },
            new NativeGemFace { A=10,  B=19,  C=20, D=11 },
            new NativeGemFace { A=11,  B=20,  C=21, D=12 },
            new NativeGemFace { A=13,  B=22,  C=15, D=14 },
            new NativeGemFace { A=15,  B=23,  C=17, D=16 },
            new NativeGemFace { A=17,  B=23,  C=19, D=18 },
            new NativeGemFace { A=19,  B=24,  C=21, D=20 },
            new NativeGemFace { A=15,  B=22,  C=30, D=23 },
            new NativeGemFace { A=19,  B=23,  C=31, D=24 },
            new NativeGemFace { A=23,  B=30,  C=31, D=-1 },
            new NativeGemFace { A=24,  B=31,  C=32, D=-1 }
        };

        // -------------------------
        // 2) Build the four quarters by rotating the quarter data
        //    about Z by 0, +90, +180 and +270 degrees.
        // -------------------------

        var kernel = new GemOvalKernel();

        for (int quarter = 0; quarter < 4; quarter++)
        {
            // Each quarter is turned by quarter * 90 degrees, e.g. quarter = 1 maps (0.5, 0) to
            // (0, 0.5) up to rounding.
            double rotZ = halfPI * quarter;
            double cos = Math.Cos(rotZ);
            double sin = Math.Sin(rotZ);

            // Each quarter appends a full copy of quarterVertices, so with 39 vertices quarter 2
            // starts at index 78; faces are shifted by the same amount.
            int vOffset = quarter * quarterVertices.Length;

            foreach (var p in quarterVertices)
            {
                kernel.Vertices.Add(new NativeGemVertex
                {
                    X = p.X * cos - p.Y * sin,
                    Y = p.X * sin + p.Y * cos,
                    Z = p.Z
                });
            }

            // Quarter faces are shifted by vOffset, but a D of -1 is kept unchanged so triangles
            // stay triangles. For example, in quarter 1 the face (0, 1, 6, 2) becomes (39, 40, 45,
            // 41).
            foreach (var f in quarterFaces)
            {
                kernel.Faces.Add(new NativeGemFace
                {
                    A = f.A + vOffset,
                    B = f.B + vOffset,
                    C = f.C + vOffset,
                    D = (f.D < 0) ? -1 : f.D + vOffset
                });
            }
        }

        // -------------------------
        // 3) Add closure triangles (once, after quarters).
        // -------------------------
        kernel.Faces.Add(new NativeGemFace { A = 37, B = 31, C = 30, D = -1 });
        // These indices are absolute, not quarter-offset, so they point into the first quarter's
        // copy and depend on quarterVertices keeping its order and length.
        kernel.Faces.Add(new NativeGemFace { A = 37, B = 32, C = 31, D = -1 });
        kernel.Faces.Add(new NativeGemFace { A = 37, B = 33, C = 32, D = -1 });
        kernel.Faces.Add(new NativeGemFace { A = 37, B = 34, C = 33, D = -1 });
        kernel.Faces.Add(new NativeGemFace { A = 37, B = 35, C = 34, D = -1 });
        kernel.Faces.Add(new NativeGemFace { A = 37, B = 36, C = 35, D = -1 });

        // -------------------------
        // 4) Girdle data: a ring of points at radius 0.5 and Z=0.
        // -------------------------

        int segments = 8;
        // Eight evenly spaced angles, 45 degrees apart. For i = 2, a = π/2 and the point is (0,
        // 0.5, 0) up to rounding. The ring has about the same 0.5 plan radius as the girdle
        // vertices.
        for (int i = 0; i < segments; i++)
        {
            double a = (2.0 * Math.PI * i) / segments;
            kernel.GirdlePoints.Add(new NativeGemPoint
            {
                X = Math.Cos(a) * 0.5,
                Y = Math.Sin(a) * 0.5,
                Z = 0.0
            });
        }

        return kernel;
    }





    /// <summary>
    /// Asks the native library for buffer sizes, allocates unmanaged buffers of exactly those
    /// sizes, and lets the library fill them. The written items are then copied into a managed
    /// kernel. Returns false and leaves kernel null on a nonzero result code, counts that are too
    /// small, counts larger than the buffers, a non-finite coordinate, or any exception. Face
    /// indices are not range-checked here; IsKernelValid does that later.
    /// </summary>
    private static bool TryBuildGemOvalKernelNative(out GemOvalKernel kernel)
    {
        kernel = null;

        try
        {
            int vertexCount;
            int faceCount;
            int girdlePointCount;

            int hr = NativeBridge.NG_GetGemOvalKernelSizes(
                out vertexCount,
                out faceCount,
                out girdlePointCount);

            // Uses the same thresholds as IsKernelValid, so an unusable size report is rejected
            // before any memory is allocated.
            if (hr != 0 || vertexCount <= 0 || faceCount <= 0 || girdlePointCount < 3)
                return false;

            // Sizes come from the marshalled layout of each struct, so element i sits at base + i
            // * size in each native buffer.
            int vertexSize = Marshal.SizeOf<NativeGemVertex>();
            int faceSize = Marshal.SizeOf<NativeGemFace>();
            int girdleSize = Marshal.SizeOf<NativeGemPoint>();

            IntPtr vertexPtr = Marshal.AllocHGlobal(vertexSize * vertexCount);
            IntPtr facePtr = Marshal.AllocHGlobal(faceSize * faceCount);
            IntPtr girdlePtr = Marshal.AllocHGlobal(girdleSize * girdlePointCount);

            try
            {
                int writtenVertexCount;
                int writtenFaceCount;
                int writtenGirdlePointCount;

                hr = NativeBridge.NG_BuildGemOvalKernel(
                    vertexPtr,
                    vertexCount,
                    facePtr,
                    faceCount,
                    girdlePtr,
                    girdlePointCount,
                    out writtenVertexCount,
                    out writtenFaceCount,
                    out writtenGirdlePointCount);

                if (hr != 0 || writtenVertexCount <= 0 || writtenFaceCount <= 0 || writtenGirdlePointCount < 3)
                    return false;

                // The library reports how many items it wrote. A count above the buffer size would
                // make the read loops below run past the allocation, so the whole result is
                // discarded.
                if (writtenVertexCount > vertexCount || writtenFaceCount > faceCount || writtenGirdlePointCount > girdlePointCount)
                    return false;

                GemOvalKernel readKernel = new GemOvalKernel();

                for (int i = 0; i < writtenVertexCount; i++)
                {
                    IntPtr itemPtr = IntPtr.Add(vertexPtr, i * vertexSize);
                    NativeGemVertex v = Marshal.PtrToStructure<NativeGemVertex>(itemPtr);

                    // A single NaN or infinite coordinate drops the entire native kernel, not just
                    // that vertex, which makes GenerateGem fall back to the managed data.
                    if (!IsFinite(v.X) || !IsFinite(v.Y) || !IsFinite(v.Z))
                        return false;

                    readKernel.Vertices.Add(v);
                }

                for (int i = 0; i < writtenFaceCount; i++)
                {
                    IntPtr itemPtr = IntPtr.Add(facePtr, i * faceSize);
                    NativeGemFace f = Marshal.PtrToStructure<NativeGemFace>(itemPtr);
                    readKernel.Faces.Add(f);
                }

                for (int i = 0; i < writtenGirdlePointCount; i++)
                {
                    IntPtr itemPtr = IntPtr.Add(girdlePtr, i * girdleSize);
                    NativeGemPoint p = Marshal.PtrToStructure<NativeGemPoint>(itemPtr);

                    if (!IsFinite(p.X) || !IsFinite(p.Y) || !IsFinite(p.Z))
                        return false;

                    readKernel.GirdlePoints.Add(p);
                }

                kernel = readKernel;
                return true;
            }
            finally
            {
                // The buffers are freed on every exit from the inner block, including the early
                // returns. PtrToStructure has already copied each struct into managed memory, so
                // freeing here does not affect readKernel.
                Marshal.FreeHGlobal(vertexPtr);
                Marshal.FreeHGlobal(facePtr);
                Marshal.FreeHGlobal(girdlePtr);
            }
        }
        catch
        {
            // Any exception from the bridge or from marshalling counts as a native failure.
            return false;
        }
    }

    /// <summary>
    /// Copies kernel vertices and faces into a Rhino mesh, adding a triangle when D is negative and
    /// a quad otherwise.
    /// </summary>
    private static Mesh BuildMeshFromKernel(GemOvalKernel kernel)
    {
        Mesh mesh = new Mesh();

        foreach (var vertex in kernel.Vertices)
        {
            mesh.Vertices.Add(vertex.X, vertex.Y, vertex.Z);
        }

        foreach (var face in kernel.Faces)
        {
            if (face.D < 0)
                mesh.Faces.AddFace(face.A, face.B, face.C);
            else
                mesh.Faces.AddFace(face.A, face.B, face.C, face.D);
        }

        // Unweld at a near-zero angle (radians) splits shared vertices along creased edges, and
        // Compact drops unused vertices. Weld then rejoins only edges whose normals differ by less
        // than that angle, so facets keep hard edges. In AddPlanarNgons the 0.001 is a planarity
        // distance used to group coplanar faces into ngons.
        mesh.Unweld(0.001, false);
        mesh.Compact();
        mesh.Weld(0.001);
        mesh.Ngons.AddPlanarNgons(0.001);

        return mesh;
    }

    /// <summary>
    /// Turns the girdle points into a curve: a best-fit circle when Rhino can fit one, otherwise a
    /// closed polyline. IsKernelValid ensures at least three points exist before this runs, so
    /// points[0] exists on the fallback path.
    /// </summary>
    private static Curve BuildGirdleCurveFromKernel(GemOvalKernel kernel)
    {
        List<Point3d> points = new List<Point3d>(kernel.GirdlePoints.Count + 1);

        foreach (var p in kernel.GirdlePoints)
        {
            points.Add(new Point3d(p.X, p.Y, p.Z));
        }

        Circle circle;

        if (points.Count >= 3 && Circle.TryFitCircleToPoints(points, out circle))
        {
            return circle.ToNurbsCurve();
        }

        // Repeating the first point closes the polyline. The list was created with one extra slot
        // for this point.
        points.Add(points[0]);
        return new PolylineCurve(points);
    }

    /// <summary>
    /// Checks only counts and index ranges, not geometry. With the managed data's 156 vertices,
    /// indices 0 to 155 pass, and a D of -1 is accepted as the triangle marker rather than treated
    /// as an index.
    /// </summary>
    private static bool IsKernelValid(GemOvalKernel kernel)
    {
        if (kernel == null)
            return false;

        if (kernel.Vertices.Count <= 0 || kernel.Faces.Count <= 0 || kernel.GirdlePoints.Count < 3)
            return false;

        for (int i = 0; i < kernel.Faces.Count; i++)
        {
            var face = kernel.Faces[i];

            if (!IsValidVertexIndex(face.A, kernel.Vertices.Count) ||
                !IsValidVertexIndex(face.B, kernel.Vertices.Count) ||
                !IsValidVertexIndex(face.C, kernel.Vertices.Count))
            {
                return false;
            }

            if (face.D >= 0 && !IsValidVertexIndex(face.D, kernel.Vertices.Count))
                return false;
        }

        return true;
    }

    private static bool IsValidVertexIndex(int index, int vertexCount)
    {
        return index >= 0 && index < vertexCount;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Holder shared by both builders and both converters. Faces refer to Vertices by list
    /// position, so the two lists must be filled in step.
    /// </summary>
    private sealed class GemOvalKernel
    {
        public List<NativeGemVertex> Vertices { get; } = new List<NativeGemVertex>();
        public List<NativeGemFace> Faces { get; } = new List<NativeGemFace>();
        public List<NativeGemPoint> GirdlePoints { get; } = new List<NativeGemPoint>();
    }

    public Transform CreateTransform(
        Vector3d center,
        Vector3d up,
        double length,
        double width,
        double depth)
    {
        // The unit model spans Z from -0.44 to 0.16, a height of 0.60, and the requested depth is
        // divided by 0.60, so the default 3.3 becomes 5.5. Width is passed ahead of length.
        return GemTransform.Create(center, up, width, length, depth / 0.60);
    }

    public GeometryBase[] CreateGeometry(Rhino.RhinoDoc doc)
    {
        // Each call generates a new gem, including a new native attempt. The returned array holds
        // the mesh first and the girdle second.
        GemModel gem = GenerateGem();
        return new GeometryBase[] { gem.Mesh, gem.Girdle };
    }

}
