using System;
using System.Runtime.InteropServices;
using LorleLix.Common.Geometry;
using LorleLix.Licensing;
using LorleLix.Subcommands.GemCreator.Gems;
using Rhino;
using Rhino.Geometry;

namespace LorleLix.Subcommands.GemOnSurface;

/// <summary>
/// The round gem placed on surfaces, in unit size: girdle diameter 1, table at 0.16. GemTransform
/// scales it by the diameter. Its one part is the gem mesh.
/// </summary>
internal class GemGeometryCreator : IGeometryCreator
{
    public string GeometryName => "gem_on_surface";

    public GeometryBase[] CreateGeometry(RhinoDoc doc)
    {
        // The managed round brilliant is the unit brilliant that the oval generator also builds.
        return new GeometryBase[] { TryBuildNativeMesh(out var mesh) ? mesh : new GemOvalGenerator().GenerateGem().Mesh };
    }

    /// <summary>
    /// Reads the native round kernel. Its ngon buffers are filled too, but the ngons are grouped
    /// again from the planar facets, as the generators group theirs. Any failure returns false.
    /// </summary>
    private static bool TryBuildNativeMesh(out Mesh mesh)
    {
        mesh = null;
        try
        {
            if (NativeBridge.NG_GetGemOnSurfaceRoundKernelSizes(out var vertexCount, out var faceCount, out var ngonVertexCount, out var ngonFaceCount) != 0 ||
                vertexCount <= 0 || faceCount <= 0 || ngonVertexCount < 0 || ngonFaceCount < 0)
            {
                return false;
            }

            var vertexSize = Marshal.SizeOf<NativeGemVertex>();
            var faceSize = Marshal.SizeOf<NativeGemFace>();
            var vertices = Marshal.AllocHGlobal(vertexSize * vertexCount);
            var faces = Marshal.AllocHGlobal(faceSize * faceCount);
            var ngonVertices = Marshal.AllocHGlobal(sizeof(int) * Math.Max(ngonVertexCount, 1));
            var ngonFaces = Marshal.AllocHGlobal(sizeof(int) * Math.Max(ngonFaceCount, 1));
            try
            {
                var status = NativeBridge.NG_BuildGemOnSurfaceRoundKernel(vertices, vertexCount, faces, faceCount,
                    ngonVertices, ngonVertexCount, ngonFaces, ngonFaceCount,
                    out var writtenVertices, out var writtenFaces, out _, out _);
                if (status != 0 || writtenVertices <= 0 || writtenFaces <= 0 || writtenVertices > vertexCount || writtenFaces > faceCount)
                {
                    return false;
                }

                var built = new Mesh();
                for (var i = 0; i < writtenVertices; i++)
                {
                    var v = Marshal.PtrToStructure<NativeGemVertex>(IntPtr.Add(vertices, i * vertexSize));
                    if (!double.IsFinite(v.X) || !double.IsFinite(v.Y) || !double.IsFinite(v.Z))
                        return false;
                    built.Vertices.Add(v.X, v.Y, v.Z);
                }

                for (var i = 0; i < writtenFaces; i++)
                {
                    var f = Marshal.PtrToStructure<NativeGemFace>(IntPtr.Add(faces, i * faceSize));
                    if (Math.Max(Math.Max(f.A, f.B), Math.Max(f.C, f.D)) >= writtenVertices || Math.Min(Math.Min(f.A, f.B), f.C) < 0)
                        return false;
                    if (f.D < 0)
                        built.Faces.AddFace(f.A, f.B, f.C);
                    else
                        built.Faces.AddFace(f.A, f.B, f.C, f.D);
                }

                built.Ngons.AddPlanarNgons(0.001);
                mesh = built;
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(vertices);
                Marshal.FreeHGlobal(faces);
                Marshal.FreeHGlobal(ngonVertices);
                Marshal.FreeHGlobal(ngonFaces);
            }
        }
        catch
        {
            return false;
        }
    }
}
