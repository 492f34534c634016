/*
 * Builds a pear-shaped gem as a Rhino mesh plus a closed girdle curve. A half model with x ≥ 0
 * comes from the native library when it reports a usable result, and otherwise from the built-in
 * vertex and face tables. The kernel chosen first is checked once, and a failed check falls back
 * to the built-in tables. The half mesh is mirrored across the YZ plane and joined to itself,
 * while the girdle is interpolated through a few ring points. The geometry sits in a unit-sized
 * frame, and CreateTransform scales it to a requested length, width and depth.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LorleLix.Common.Geometry;
using LorleLix.Licensing;
using LorleLix.Subcommands.GemCreator.Base;
using Rhino;
using Rhino.Geometry;

namespace LorleLix.Subcommands.GemCreator.Gems
{
    internal class GemPearshapeGenerator : IGemGenerator, IGeometryCreator
    {
        /// <summary>
        /// Holds one half-gem: vertices, faces whose negative D marks a triangle, and girdle
        /// points. A builder fills it once, and the code here only reads it afterwards.
        /// </summary>
        private sealed class GemPearshapeKernel
        {
            public List<NativeGemVertex> Vertices { get; } = new();
            public List<NativeGemFace> Faces { get; } = new();
            public List<NativeGemPoint> GirdlePoints { get; } = new();
        }

        #region IGemGenerator の実装

        public double DefaultLength { get; } = 9.05;

        public double DefaultWidth { get; } = 5.45;

        public double DefaultDepth { get; } = 3.32;

        public string GeometryName { get; } = "gem_pearshape";

        /// <summary>
        /// ペアシェイプ型のジェムを出力
        /// </summary>
        /// <returns></returns>
        public GemModel GenerateGem()
        {
            GemPearshapeKernel kernel;
            // Native output is preferred. An error status, a bad count or an exception there
            // yields the managed tables instead.
            if (!TryBuildGemPearshapeKernelNative(out kernel))
                kernel = BuildGemPearshapeKernelManaged();

            // Catches native data that reported success but carries bad indices or coordinates.
            // The managed kernel built on this path is not checked again.
            if (!IsKernelValid(kernel))
                kernel = BuildGemPearshapeKernelManaged();

            Mesh mesh = BuildMeshFromKernel(kernel);
            Curve girdle = BuildGirdleCurveFromKernel(kernel);

            return new GemModel(mesh, girdle);
        }

        private static GemPearshapeKernel BuildGemPearshapeKernelManaged()
        {
            // In the half-gem vertex table, index 0 is the bottom point. Indices 5–21 and 22–38
            // are the lower and upper girdle rings, running from y = -0.5 to the tip at y = 1.1.
            // Indices 39–47 lie above the girdle, and 48 is the table centre at z = 0.148.
            var vertsNative = new[]{new NativeGemVertex{X = 0.0,Y = 0.0,Z = -0.461},new NativeGemVertex{X = 0.052,Y = -0.125,Z = -0.353},new NativeGemVertex{X = 0.125,Y = -0.052,Z = -0.353},new NativeGemVertex{X = 0.125,Y = 0.079,Z = -0.353},new NativeGemVertex{X = 0.0,Y = 0.275,Z = -0.377},new NativeGemVertex{X = 0.0,Y = -0.5,Z = -0.029},new NativeGemVertex{X = 0.098,Y = -0.49,Z = -0.02},new NativeGemVertex{X = 0.191,Y = -0.462,Z = -0.029},new NativeGemVertex{X = 0.278,Y = -0.416,Z = -0.02},new NativeGemVertex{X = 0.354,Y = -0.354,Z = -0.029},new NativeGemVertex{X = 0.416,Y = -0.278,Z = -0.02},new NativeGemVertex{X = 0.462,Y = -0.191,Z = -0.029},new NativeGemVertex{X = 0.49,Y = -0.098,Z = -0.02},new NativeGemVertex{X = 0.5,Y = 0.0,Z = -0.029},new NativeGemVertex{X = 0.492,Y = 0.155,Z = -0.02},new NativeGemVertex{X = 0.467,Y = 0.309,Z = -0.029},new NativeGemVertex{X = 0.426,Y = 0.459,Z = -0.02},new NativeGemVertex{X = 0.369,Y = 0.604,Z = -0.029},new NativeGemVertex{X = 0.297,Y = 0.742,Z = -0.02},new NativeGemVertex{X = 0.211,Y = 0.872,Z = -0.029},new NativeGemVertex{X = 0.112,Y = 0.992,Z = -0.02},new NativeGemVertex{X = 0.0,Y = 1.1,Z = -0.029},new NativeGemVertex{X = 0.0,Y = -0.5,Z = 0.009},new NativeGemVertex{X = 0.098,Y = -0.49,Z = 0.0},new NativeGemVertex{X = 0.191,Y = -0.462,Z = 0.009},new NativeGemVertex{X = 0.278,Y = -0.416,Z = 0.0},new NativeGemVertex{X = 0.354,Y = -0.354,Z = 0.009},new NativeGemVertex{X = 0.416,Y = -0.278,Z = 0.0},new NativeGemVertex{X = 0.462,Y = -0.191,Z = 0.009},new NativeGemVertex{X = 0.49,Y = -0.098,Z = 0.0},new NativeGemVertex{X = 0.5,Y = 0.0,Z = 0.009},new NativeGemVertex{X = 0.492,Y = 0.155,Z = 0.0},new NativeGemVertex{X = 0.467,Y = 0.309,Z = 0.009},new NativeGemVertex{X = 0.426,Y = 0.459,Z = 0.0},new NativeGemVertex{X = 0.369,Y = 0.604,Z = 0.009},new NativeGemVertex{X = 0.297,Y = 0.742,Z = 0.0},new NativeGemVertex{X = 0.211,Y = 0.872,Z = 0.009},new NativeGemVertex{X = 0.112,Y = 0.992,Z = 0.0},new NativeGemVertex{X = 0.0,Y = 1.1,Z = 0.009},new NativeGemVertex{X = 0.15,Y = -0.362,Z = 0.105},new NativeGemVertex{X = 0.362,Y = -0.15,Z = 0.105},new NativeGemVertex{X = 0.362,Y = 0.229,Z = 0.105},new NativeGemVertex{X = 0.104,Y = 0.797,Z = 0.105},new NativeGemVertex{X = 0.0,Y = -0.3,Z = 0.148},new NativeGemVertex{X = 0.212,Y = -0.212,Z = 0.148},new NativeGemVertex{X = 0.3,Y = 0.0,Z = 0.148},new NativeGemVertex{X = 0.212,Y = 0.362,Z = 0.148},new NativeGemVertex{X = 0.0,Y = 0.66,Z = 0.148},new NativeGemVertex{X = 0.0,Y = 0.0,Z = 0.148},new NativeGemVertex{X = -0.104,Y = 0.797,Z = 0.105},};
            // Faces with D = -1 are triangles and the rest are quads. All of them index the vertex
            // table above, so removing or reordering a vertex means renumbering these.
            var faceNative = new[]{new NativeGemFace{A = 0,B = 1,C = 5,D = -1},new NativeGemFace{A = 1,B = 7,C = 6,D = 5},new NativeGemFace{A = 1,B = 9,C = 8,D = 7},new NativeGemFace{A = 0,B = 2,C = 9,D = 1},new NativeGemFace{A = 2,B = 11,C = 10,D = 9},new NativeGemFace{A = 2,B = 13,C = 12,D = 11},new NativeGemFace{A = 0,B = 3,C = 13,D = 2},new NativeGemFace{A = 3,B = 15,C = 14,D = 13},new NativeGemFace{A = 3,B = 17,C = 16,D = 15},new NativeGemFace{A = 0,B = 4,C = 17,D = 3},new NativeGemFace{A = 4,B = 19,C = 18,D = 17},new NativeGemFace{A = 4,B = 21,C = 20,D = 19},new NativeGemFace{A = 5,B = 6,C = 23,D = 22},new NativeGemFace{A = 6,B = 7,C = 24,D = 23},new NativeGemFace{A = 7,B = 8,C = 25,D = 24},new NativeGemFace{A = 8,B = 9,C = 26,D = 25},new NativeGemFace{A = 9,B = 10,C = 27,D = 26},new NativeGemFace{A = 10,B = 11,C = 28,D = 27},new NativeGemFace{A = 11,B = 12,C = 29,D = 28},new NativeGemFace{A = 12,B = 13,C = 30,D = 29},new NativeGemFace{A = 13,B = 14,C = 31,D = 30},new NativeGemFace{A = 14,B = 15,C = 32,D = 31},new NativeGemFace{A = 15,B = 16,C = 33,D = 32},new NativeGemFace{A = 16,B = 17,C = 34,D = 33},new NativeGemFace{A = 17,B = 18,C = 35,D = 34},new NativeGemFace{A = 18,B = 19,C = 36,D = 35},new NativeGemFace{A = 19,B = 20,C = 37,D = 36},new NativeGemFace{A = 20,B = 21,C = 38,D = 37},new NativeGemFace{A = 22,B = 39,C = 43,D = -1},new NativeGemFace{A = 22,B = 23,C = 24,D = 39},new NativeGemFace{A = 24,B = 25,C = 26,D = 39},new NativeGemFace{A = 26,B = 40,C = 44,D = 39},new NativeGemFace{A = 26,B = 27,C = 28,D = 40},new NativeGemFace{A = 28,B = 29,C = 30,D = 40},new NativeGemFace{A = 30,B = 41,C = 45,D = 40},new NativeGemFace{A = 30,B = 31,C = 32,D = 41},new NativeGemFace{A = 32,B = 33,C = 34,D = 41},new NativeGemFace{A = 34,B = 42,C = 46,D = 41},new NativeGemFace{A = 34,B = 35,C = 36,D = 42},new NativeGemFace{A = 36,B = 37,C = 38,D = 42},new NativeGemFace{A = 39,B = 44,C = 43,D = -1},new NativeGemFace{A = 40,B = 45,C = 44,D = -1},new NativeGemFace{A = 41,B = 46,C = 45,D = -1},new NativeGemFace{A = 46,B = 42,C = 47,D = -1},new NativeGemFace{A = 42,B = 38,C = 47,D = -1},new NativeGemFace{A = 43,B = 44,C = 45,D = 48},new NativeGemFace{A = 45,B = 46,C = 47,D = 48},};

            var kernel = new GemPearshapeKernel();
            for (int i = 0; i < vertsNative.Length; i++) kernel.Vertices.Add(vertsNative[i]);
            for (int i = 0; i < faceNative.Length; i++) kernel.Faces.Add(faceNative[i]);

            var girdleBase = new List<NativeGemPoint>();
            // Walks the upper ring backwards from the tip (index 38, y = 1.1) to the bottom (index
            // 22, y = -0.5), giving 17 points on the +x side.
            for (int i = 38; i >= 22; i--)
            {
                var v = vertsNative[i];
                girdleBase.Add(new NativeGemPoint { X = v.X, Y = v.Y, Z = v.Z });
            }
            // Returns up the -x side by negating x, starting at 23 so the bottom point is not
            // repeated. girdleBase ends with 33 points, and its last point (-0, 1.1) coincides
            // with the first.
            for (int i = 23; i < 39; i++)
            {
                var v = vertsNative[i];
                girdleBase.Add(new NativeGemPoint { X = -v.X, Y = v.Y, Z = v.Z });
            }

            // Keeps every eighth point, at indices 0, 8, 16, 24 and 32: the tip, (0.5, 0), the
            // bottom, (-0.5, 0) and the tip again. Each is flattened to z = 0, so the curve closes
            // through five points.
            for (int i = 0; i < girdleBase.Count; i += 8)
            {
                var gp = girdleBase[i];
                gp.Z = 0.0;
                kernel.GirdlePoints.Add(gp);
            }

            return kernel;
        }


/// <summary>
/// Asks the native library for buffer sizes, lets it fill unmanaged buffers, then copies the
/// structs out. It returns false with kernel left null on an error status, an out-of-range count, a
/// non-finite coordinate or an exception.
/// </summary>
private static bool TryBuildGemPearshapeKernelNative(out GemPearshapeKernel kernel)
        {
            kernel = null;
            try
            {
                int vertCount;
                int faceCount;
                int girdleCount;
                var sizesStatus = NativeBridge.NG_GetGemPearshapeKernelSizes(out vertCount, out faceCount, out girdleCount);
                // Fewer than three girdle points cannot form the interpolated girdle, so such
                // sizes are rejected before anything is allocated.
                if (sizesStatus != 0 || vertCount <= 0 || faceCount <= 0 || girdleCount < 3)
                    return false;

                // Strides come from the marshalled struct sizes so that the pointer offsets below
                // match the layout the buffers were sized for.
                int vertexStride = Marshal.SizeOf<NativeGemVertex>();
                int faceStride = Marshal.SizeOf<NativeGemFace>();
                int ptStride = Marshal.SizeOf<NativeGemPoint>();

                IntPtr vertsBuffer = Marshal.AllocHGlobal(vertexStride * vertCount);
                IntPtr facesBuffer = Marshal.AllocHGlobal(faceStride * faceCount);
                IntPtr girdleBuffer = Marshal.AllocHGlobal(ptStride * girdleCount);

                try
                {
                    int outVertCount;
                    int outFaceCount;
                    int outGirdleCount;

                    var buildStatus = NativeBridge.NG_BuildGemPearshapeKernel(
                        vertsBuffer,
                        vertCount,
                        facesBuffer,
                        faceCount,
                        girdleBuffer,
                        girdleCount,
                        out outVertCount,
                        out outFaceCount,
                        out outGirdleCount);

                    if (buildStatus != 0 || outVertCount <= 0 || outFaceCount <= 0 || outGirdleCount < 3)
                        return false;
                    // Counts larger than the allocated capacity would mean reading past the
                    // buffers, so they are rejected before any read.
                    if (outVertCount > vertCount || outFaceCount > faceCount || outGirdleCount > girdleCount)
                        return false;

                    var readKernel = new GemPearshapeKernel();
                    for (int i = 0; i < outVertCount; i++)
                    {
                        var ptr = IntPtr.Add(vertsBuffer, i * vertexStride);
                        var vertex = Marshal.PtrToStructure<NativeGemVertex>(ptr);
                        if (!IsFinite(vertex.X) || !IsFinite(vertex.Y) || !IsFinite(vertex.Z))
                            return false;
                        readKernel.Vertices.Add(vertex);
                    }
                    for (int i = 0; i < outFaceCount; i++)
                    {
                        var ptr = IntPtr.Add(facesBuffer, i * faceStride);
                        // Face indices are not range-checked here; IsKernelValid does that
                        // afterwards in GenerateGem.
                        var face = Marshal.PtrToStructure<NativeGemFace>(ptr);
                        readKernel.Faces.Add(face);
                    }
                    for (int i = 0; i < outGirdleCount; i++)
                    {
                        var ptr = IntPtr.Add(girdleBuffer, i * ptStride);
                        var pt = Marshal.PtrToStructure<NativeGemPoint>(ptr);
                        if (!IsFinite(pt.X) || !IsFinite(pt.Y) || !IsFinite(pt.Z))
                            return false;
                        readKernel.GirdlePoints.Add(pt);
                    }

                    kernel = readKernel;
                    return true;
                }
                finally
                {
                    // Buffers are freed on every exit from the inner try, including the early
                    // returns. By then all data has been copied into the managed lists.
                    Marshal.FreeHGlobal(vertsBuffer);
                    Marshal.FreeHGlobal(facesBuffer);
                    Marshal.FreeHGlobal(girdleBuffer);
                }
            }
            catch
            {
                // Any exception, for example from loading or calling the native library, is
                // treated as having no native kernel, so GenerateGem falls back.
                return false;
            }
        }


/// <summary>
/// Turns a half-gem kernel into the full mesh by mirroring it across the YZ plane (x → -x) and
/// joining both halves.
/// </summary>
private static Mesh BuildMeshFromKernel(GemPearshapeKernel kernel)
        {
            var mesh = new Mesh();

            foreach (var vertex in kernel.Vertices)
                mesh.Vertices.Add(vertex.X, vertex.Y, vertex.Z);

            foreach (var face in kernel.Faces)
            {
                // A negative D marks a triangle, matching the -1 entries in the managed face
                // table.
                if (face.D < 0)
                    mesh.Faces.AddFace(face.A, face.B, face.C);
                else
                    mesh.Faces.AddFace(face.A, face.B, face.C, face.D);
            }

            // Unwelding with a 0.001 radian angle splits vertices at creased edges, so facets keep
            // their own normals and stay sharp.
            mesh.Unweld(0.001, false);

            Mesh result = new Mesh();
            result.Append(mesh);

            Mesh mirrored = mesh.DuplicateMesh();
            // Mirroring reverses the winding of the copied faces, which UnifyNormals below
            // corrects.
            mirrored.Transform(Transform.Mirror(Plane.WorldYZ));
            result.Append(mirrored);

            result.UnifyNormals();
            result.Compact();
            // Weld rejoins vertices only where faces meet almost flat, such as along the x = 0
            // seam. AddPlanarNgons then groups coplanar faces, like the table halves, into n-gons.
            result.Weld(0.001);
            result.Ngons.AddPlanarNgons(0.001);

            return result;
        }


/// <summary>
/// Builds the girdle as a degree-3 curve through the kernel's points, dropping their z so it lies
/// in the z = 0 plane.
/// </summary>
private static Curve BuildGirdleCurveFromKernel(GemPearshapeKernel kernel)
        {
            var points = new List<Point3d>(kernel.GirdlePoints.Count);
            foreach (var native in kernel.GirdlePoints)
                points.Add(new Point3d(native.X, native.Y, 0.0));

            // Handles fewer than three points by repeating the first point, or the origin when the
            // list is empty, and returning a polyline. GenerateGem never reaches this, since the
            // kernels it uses carry at least three points.
            if (points.Count < 3)
            {
                points.Add(points.Count > 0 ? points[0] : Point3d.Origin);
                return new PolylineCurve(points);
            }

            // With the managed kernel the first and last of the five points coincide at the tip,
            // so the interpolated curve closes there.
            return Curve.CreateInterpolatedCurve(points, 3);
        }


/// <summary>
/// Checks counts, finite coordinates, and that every face index lies inside the vertex list. D is
/// checked only when non-negative, since a negative D means a triangle.
/// </summary>
private static bool IsKernelValid(GemPearshapeKernel kernel)
        {
            if (kernel == null || kernel.Vertices.Count <= 0 || kernel.Faces.Count <= 0 || kernel.GirdlePoints.Count < 3)
                return false;

            for (int i = 0; i < kernel.Vertices.Count; i++)
            {
                var v = kernel.Vertices[i];
                if (!IsFinite(v.X) || !IsFinite(v.Y) || !IsFinite(v.Z))
                    return false;
            }

            for (int i = 0; i < kernel.Faces.Count; i++)
            {
                var f = kernel.Faces[i];
                if (!IsValidVertexIndex(f.A, kernel.Vertices.Count) ||
                    !IsValidVertexIndex(f.B, kernel.Vertices.Count) ||
                    !IsValidVertexIndex(f.C, kernel.Vertices.Count))
                {
                    return false;
                }
                if (f.D >= 0 && !IsValidVertexIndex(f.D, kernel.Vertices.Count))
                    return false;
            }

            for (int i = 0; i < kernel.GirdlePoints.Count; i++)
            {
                var p = kernel.GirdlePoints[i];
                if (!IsFinite(p.X) || !IsFinite(p.Y) || !IsFinite(p.Z))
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
        /// 変換情報の取得
        /// </summary>
        /// <param name="center"></param>
        /// <param name="up"></param>
        /// <param name="length"></param>
        /// <param name="width"></param>
        /// <param name="depth"></param>
        /// <returns></returns>
        public Transform CreateTransform(Vector3d center, Vector3d up, double length, double width, double depth)
        {
            // Length and depth are divided by the built-in model's spans. The model runs in y from
            // -0.5 to 1.1 (a span of 1.6) and in z from -0.461 to 0.148 (a span of 0.609). Width
            // passes unchanged because x spans -0.5 to 0.5 after mirroring. For the default length
            // 9.05 the value passed is 9.05 / 1.6 ≈ 5.66.
            return GemTransform.Create(
                center, up, width, length / 1.6, depth / 0.609);
        }


/// <summary>
        /// ダイアログのプレビュー用ジオメトリを返す
        /// </summary>
        public GeometryBase[] CreateGeometry(RhinoDoc doc)
        {
            // Regenerates the gem on each call, so the native attempt and any fallback run again
            // for every preview.
            GemModel model = GenerateGem();
            return new GeometryBase[] { model.Mesh, model.Girdle };
        }

        #endregion IGemGenerator の実装
    }
}
