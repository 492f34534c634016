using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using LorleLix.Common.Geometry;
using LorleLix.Licensing;
using LorleLix.Subcommands.GemCreator.Base;
using Rhino;
using Rhino.Geometry;

namespace LorleLix.Subcommands.GemCreator.Gems;

/// <summary>
/// Shared part of the generators whose stone is a unit-size kernel: width 1 along X, length 1
/// along Y, depth 1 along Z with the girdle at Z = 0. The native kernel is used when the native
/// library supplies a valid one; otherwise the generator's managed kernel is built.
/// </summary>
internal abstract class GemKernelGenerator : IGemGenerator, IGeometryCreator
{
    protected delegate int KernelSizes(out int vertexCount, out int faceCount, out int girdlePointCount);

    protected delegate int KernelBuild(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);

    /// <summary>
    /// One ring of the stone: the outline scaled about the axis and lifted to a height. A scale of
    /// zero makes the ring a single point on the axis, such as the culet or the table centre.
    /// </summary>
    protected readonly record struct Ring(double Scale, double Z);

    public abstract double DefaultLength { get; }
    public abstract double DefaultWidth { get; }
    public abstract double DefaultDepth { get; }
    public abstract string GeometryName { get; }

    protected abstract KernelSizes NativeSizes { get; }
    protected abstract KernelBuild NativeBuild { get; }

    /// <summary>
    /// The girdle outline in unit size, counter-clockwise seen from above, spanning -0.5 to 0.5 on
    /// both axes.
    /// </summary>
    protected abstract IReadOnlyList<Point3d> Outline();

    /// <summary>
    /// The rings from the culet up to the table, spanning Z = -0.73 to 0.27 when the depth is 1.
    /// </summary>
    protected abstract IReadOnlyList<Ring> Profile();

    public GemModel GenerateGem()
    {
        var kernel = TryBuildNativeKernel(out var native) && IsKernelValid(native) ? native : BuildManagedKernel();
        return new GemModel(BuildMesh(kernel), BuildGirdle(kernel));
    }

    /// <summary>
    /// The unit kernel is scaled straight to the asked size; width goes before length, as the
    /// other generators pass it.
    /// </summary>
    public Transform CreateTransform(Vector3d center, Vector3d up, double length, double width, double depth)
    {
        return GemTransform.Create(center, up, width, length, depth);
    }

    public GeometryBase[] CreateGeometry(RhinoDoc doc)
    {
        var gem = GenerateGem();
        return new GeometryBase[] { gem.Mesh, gem.Girdle };
    }

    /// <summary>
    /// Stacks the profile's rings of the outline and joins each ring to the next with one facet per
    /// outline edge; a ring of scale zero is joined to its neighbour with triangles. Facets run
    /// counter-clockwise seen from outside, so the closed stone faces outward.
    /// </summary>
    private Kernel BuildManagedKernel()
    {
        var outline = Outline();
        var kernel = new Kernel();
        var rings = new List<(int Start, bool IsPoint)>();
        foreach (var ring in Profile())
        {
            rings.Add((kernel.Vertices.Count, ring.Scale == 0));
            foreach (var p in ring.Scale == 0 ? new[] { Point3d.Origin } : outline)
            {
                kernel.Vertices.Add(new NativeGemVertex { X = p.X * ring.Scale, Y = p.Y * ring.Scale, Z = ring.Z });
            }
        }

        var n = outline.Count;
        for (var r = 0; r + 1 < rings.Count; r++)
        {
            var (lower, lowerIsPoint) = rings[r];
            var (upper, upperIsPoint) = rings[r + 1];
            for (var j = 0; j < n; j++)
            {
                var next = (j + 1) % n;
                if (lowerIsPoint)
                {
                    kernel.Faces.Add(new NativeGemFace { A = lower, B = upper + next, C = upper + j, D = -1 });
                }
                else if (upperIsPoint)
                {
                    kernel.Faces.Add(new NativeGemFace { A = lower + j, B = lower + next, C = upper, D = -1 });
                }
                else
                {
                    kernel.Faces.Add(new NativeGemFace { A = lower + j, B = lower + next, C = upper + next, D = upper + j });
                }
            }
        }

        kernel.GirdlePoints.AddRange(outline.Select(p => new NativeGemPoint { X = p.X, Y = p.Y, Z = 0.0 }));
        return kernel;
    }

    /// <summary>
    /// Returns false on any native failure, size mismatch, non-finite coordinate or thrown
    /// exception, and the caller then builds the managed kernel.
    /// </summary>
    private bool TryBuildNativeKernel(out Kernel kernel)
    {
        kernel = null;
        try
        {
            if (NativeSizes(out var vertexCount, out var faceCount, out var girdleCount) != 0 ||
                vertexCount <= 0 || faceCount <= 0 || girdleCount < 3)
            {
                return false;
            }

            var vertexSize = Marshal.SizeOf<NativeGemVertex>();
            var faceSize = Marshal.SizeOf<NativeGemFace>();
            var pointSize = Marshal.SizeOf<NativeGemPoint>();
            var vertexBuffer = Marshal.AllocHGlobal(vertexSize * vertexCount);
            var faceBuffer = Marshal.AllocHGlobal(faceSize * faceCount);
            var girdleBuffer = Marshal.AllocHGlobal(pointSize * girdleCount);
            try
            {
                var status = NativeBuild(vertexBuffer, vertexCount, faceBuffer, faceCount, girdleBuffer, girdleCount,
                    out var writtenVertices, out var writtenFaces, out var writtenGirdle);
                // Counts larger than the buffers would read past the allocated memory.
                if (status != 0 || writtenVertices <= 0 || writtenFaces <= 0 || writtenGirdle < 3 ||
                    writtenVertices > vertexCount || writtenFaces > faceCount || writtenGirdle > girdleCount)
                {
                    return false;
                }

                var read = new Kernel();
                for (var i = 0; i < writtenVertices; i++)
                {
                    read.Vertices.Add(Marshal.PtrToStructure<NativeGemVertex>(IntPtr.Add(vertexBuffer, i * vertexSize)));
                }

                for (var i = 0; i < writtenFaces; i++)
                {
                    read.Faces.Add(Marshal.PtrToStructure<NativeGemFace>(IntPtr.Add(faceBuffer, i * faceSize)));
                }

                for (var i = 0; i < writtenGirdle; i++)
                {
                    read.GirdlePoints.Add(Marshal.PtrToStructure<NativeGemPoint>(IntPtr.Add(girdleBuffer, i * pointSize)));
                }

                kernel = read;
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(vertexBuffer);
                Marshal.FreeHGlobal(faceBuffer);
                Marshal.FreeHGlobal(girdleBuffer);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every coordinate is finite and every face index is in range; a negative D marks a triangle.
    /// </summary>
    private static bool IsKernelValid(Kernel kernel)
    {
        bool InRange(int index) => index >= 0 && index < kernel.Vertices.Count;

        return kernel.Vertices.All(v => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z)) &&
               kernel.GirdlePoints.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z)) &&
               kernel.Faces.All(f => InRange(f.A) && InRange(f.B) && InRange(f.C) && (f.D < 0 || InRange(f.D)));
    }

    private static Mesh BuildMesh(Kernel kernel)
    {
        var mesh = new Mesh();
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

        // As the other generators do: every facet gets its own flat normals, coincident points
        // are joined again, and coplanar faces become one ngon per facet.
        mesh.Unweld(0.001, false);
        mesh.Compact();
        mesh.Weld(0.001);
        mesh.Ngons.AddPlanarNgons(0.001);
        return mesh;
    }

    /// <summary>
    /// A closed polyline through the girdle points.
    /// </summary>
    private static Curve BuildGirdle(Kernel kernel)
    {
        var points = kernel.GirdlePoints.Select(p => new Point3d(p.X, p.Y, p.Z)).ToList();
        points.Add(points[0]);
        return new PolylineCurve(points);
    }

    private sealed class Kernel
    {
        public List<NativeGemVertex> Vertices { get; } = new();
        public List<NativeGemFace> Faces { get; } = new();
        public List<NativeGemPoint> GirdlePoints { get; } = new();
    }
}
