using Rhino.Geometry;
using System;
using System.Runtime.InteropServices;
using LorleLix.Licensing;

namespace LorleLix.Common.Analysis
{
    /// <summary>
    /// Estimates a gem's axis, centre, diameter and depths from a mesh whose normals face roughly
    /// toward the table.
    /// </summary>
    internal static class GemAnalyzer
    {
        private const bool EnableNativeGemAnalyzer = false;

        /// <summary>
        /// Guess a gem's origin, diameter, and depth from the mesh the fit to the top portion of the gem
        /// The more accurate the points are to the "table" plane, the better the results are.
        ///
        /// Note: The normal attribute of the mesh provided should be that of the gem "table"
        /// </summary>
        public static GemInfo InferGemFromMesh(Mesh mesh)
        {
            // A null mesh gives null, and callers must handle that.
            if (!ValidateGemMeshInput(mesh))
            {
                return null;
            }

            // The native path always reports failure here, so the managed estimate is always used.
            if (TryResolveNativeGemInfo(mesh, out var nativeGemInfo))
            {
                return nativeGemInfo;
            }

            return ResolveManagedGemInfo(mesh);
        }

        private static bool ValidateGemMeshInput(Mesh mesh)
        {
            return mesh != null;
        }

        private static bool TryResolveNativeGemInfo(Mesh mesh, out GemInfo gemInfo)
        {
            gemInfo = null;
            return false;
        }

        /// <summary>
        /// Each helper rebuilds the same plane-aligned box, so the girdle search runs twice, once
        /// for depths and once for the centre.
        /// </summary>
        private static GemInfo ResolveManagedGemInfo(Mesh mesh)
        {
            var axis = ResolveGemAxis(mesh);
            var diameter = ResolveGemDiameter(mesh, axis);
            var (depthUp, depthDown) = ResolveGemDepths(mesh, axis);
            var center = ResolveGemCircle(mesh, axis);

            return BuildGemInfo(center, axis, diameter, depthUp, depthDown);
        }

        private static bool TryInferGemFromMeshNative(Mesh mesh, out GemInfo gemInfo)
        {
            gemInfo = null;
            // Meshes with no vertices or no normals are rejected before any unmanaged memory is
            // allocated.
            if (mesh == null || mesh.Vertices.Count <= 0 || mesh.Normals.Count <= 0)
            {
                return false;
            }

            IntPtr vertices = IntPtr.Zero;
            IntPtr normals = IntPtr.Zero;
            try
            {
                var vertexCount = mesh.Vertices.Count;
                var vertexSize = Marshal.SizeOf<NativeMeshVertex>();
                // Vertices are copied one by one into unmanaged memory, and finally frees it on
                // every path.
                vertices = Marshal.AllocHGlobal(vertexSize * vertexCount);
                for (var i = 0; i < vertexCount; i++)
                {
                    var point = mesh.Vertices[i];
                    Marshal.StructureToPtr(new NativeMeshVertex
                    {
                        X = point.X,
                        Y = point.Y,
                        Z = point.Z
                    }, IntPtr.Add(vertices, i * vertexSize), false);
                }

                var normalCount = mesh.Normals.Count;
                var normalSize = Marshal.SizeOf<NativeMeshNormal>();
                normals = Marshal.AllocHGlobal(normalSize * normalCount);
                for (var i = 0; i < normalCount; i++)
                {
                    var normal = mesh.Normals[i];
                    Marshal.StructureToPtr(new NativeMeshNormal
                    {
                        X = normal.X,
                        Y = normal.Y,
                        Z = normal.Z
                    }, IntPtr.Add(normals, i * normalSize), false);
                }

                var bbox = mesh.GetBoundingBox(true);
                var result = NativeBridge.NG_InferGemFromMesh(
                    vertices,
                    vertexCount,
                    normals,
                    normalCount,
                    bbox.Min.X,
                    bbox.Min.Y,
                    bbox.Min.Z,
                    bbox.Max.X,
                    bbox.Max.Y,
                    bbox.Max.Z,
                    out var originX,
                    out var originY,
                    out var originZ,
                    out var normalX,
                    out var normalY,
                    out var normalZ,
                    out var diameter,
                    out var depth,
                    out var depthUp,
                    out var depthDown);

                // Only result codes 0 and 1 count as success.
                if (result != 0 && result != 1)
                {
                    return false;
                }

                gemInfo = new GemInfo(
                    new Point3d(originX, originY, originZ),
                    new Vector3d(normalX, normalY, normalZ),
                    diameter,
                    depth,
                    depthUp,
                    depthDown);
                return true;
            }
            catch
            {
                gemInfo = null;
                return false;
            }
            finally
            {
                if (vertices != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(vertices);
                }

                if (normals != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(normals);
                }
            }
        }

        private static Vector3d ResolveGemAxis(Mesh gemMesh)
        {
            return FindGemNormal(gemMesh);
        }

        private static Point3d ResolveGemCircle(Mesh gemMesh, Vector3d gemNormal)
        {
            // The plane is centred on the world box centre with the gem normal as its Z, so
            // planeBox coordinates are measured along the gem axis.
            var box = gemMesh.GetBoundingBox(true);
            var plane = new Plane(box.Center, gemNormal);
            var planeBox = gemMesh.GetBoundingBox(plane);
            var zPos = FindGirdleDepth(gemMesh, planeBox, plane);
            var circlePoint = PointAlongCenterAxis(planeBox, zPos);
            // This maps the point from plane coordinates back to world coordinates.
            circlePoint.Transform(Transform.ChangeBasis(plane, Plane.WorldXY));
            return circlePoint;
        }

        private static double ResolveGemDiameter(Mesh gemMesh, Vector3d gemNormal)
        {
            var box = gemMesh.GetBoundingBox(true);
            var plane = new Plane(box.Center, gemNormal);
            var planeBox = gemMesh.GetBoundingBox(plane);
            var dimensions = planeBox.Max - planeBox.Min;
            // Averages the two widths across the axis. For example, 5.0 by 5.2 gives 5.1.
            return (dimensions.X + dimensions.Y) / 2.0; // average across x,y
        }

        private static (double depthUp, double depthDown) ResolveGemDepths(Mesh gemMesh, Vector3d gemNormal)
        {
            var box = gemMesh.GetBoundingBox(true);
            var plane = new Plane(box.Center, gemNormal);
            var planeBox = gemMesh.GetBoundingBox(plane);
            var zPos = FindGirdleDepth(gemMesh, planeBox, plane);
            // Depths are the distances from the girdle height to the top and bottom of the aligned
            // box, so they add up to its full height.
            var depthUp = Math.Abs(planeBox.Max.Z - zPos);
            var depthDown = Math.Abs(planeBox.Min.Z - zPos);
            return (depthUp, depthDown);
        }

        private static GemInfo BuildGemInfo(Point3d center, Vector3d normal, double diameter, double depthUp, double depthDown)
        {
            return new GemInfo(center, normal, diameter, depthUp + depthDown, depthUp, depthDown);
        }

        private static Point3d PointAlongCenterAxis(BoundingBox box, double zPos)
        {
            var xPos = (box.Min.X + box.Max.X) / 2.0;
            var yPos = (box.Min.Y + box.Max.Y) / 2.0;
            return new Point3d(xPos, yPos, zPos);
        }

        /// <summary>
        /// Gets the z-coord of the point on the gem (projected to the z-axis of bbox) that is closest to the mesh surface
        /// </summary>
        /// <param name="gemMesh">The mesh of the gem</param>
        /// <param name="alignedBox">The oriented bouding box the mesh is contained in</param>
        /// <param name="workingPlane">The plane the aligned box is contained on</param>
        /// <returns>z-coord of the closest point on the gem mesh tho the midpoint on the z-axis of the bounding box</returns>
        private static double FindGirdleDepth(Mesh gemMesh, BoundingBox alignedBox, Plane workingPlane)
        {
            // Fixed steps of 0.01 along Z. A box 5 units tall means about 500 closest-point
            // queries.
            var stepSize = Vector3d.ZAxis * 0.01; // move away from table by this much each iteration
            var closestSquared = Double.MaxValue; // track the current best distance
            var bestPoint = Point3d.Unset; // track the current best point

            // transform from world -> up plane
            var upTransform = Transform.ChangeBasis(workingPlane, Plane.WorldXY);

            // The walk starts at the box's min corner, not the axis centre, so X and Y stay at the
            // corner.
            var currentPoint = alignedBox.Min;
            // iterate move away from the table of the gem until we trace the entire height of the gem
            while (alignedBox.Contains(currentPoint))
            {
                var worldPoint = upTransform * currentPoint; // gets the point on the gem mesh bbox up plane
                var closestPoint = gemMesh.ClosestPoint(worldPoint); // gets the point on the gem mesh surface closest to the up plane point
                var closestDstSquared = closestPoint.DistanceToSquared(worldPoint); // gets the distance (squared) between the projected up point and closest point
                if (closestDstSquared < closestSquared)
                {
                    // if the current distance is better than the previous best, record it
                    bestPoint = currentPoint;
                    closestSquared = closestDstSquared;
                }

                currentPoint += stepSize;
            }

            // Only Z is used, and the centre is rebuilt from the box X and Y.
            return bestPoint.Z; // just take the z, because the x,y should be the same as our bbox's x,y (we started with it)
        }

        /// <summary>
        /// Finds the normal that is the average of all other normals
        ///
        /// Finds the point that it intersects and refines by getting the mesh normal at that point
        /// </summary>
        private static Vector3d FindGemNormal(Mesh mesh)
        {
            return RefineNormal(mesh, ComputeAverageNormal(mesh));
        }

        private static Vector3d RefineNormal(Mesh mesh, Vector3d averageNormal)
        {
            // A far point along the average normal snaps to the mesh region facing that way,
            // usually the table, whose normal is then returned.
            var lineEnd = mesh.GetBoundingBox(true).Center + averageNormal * 10000;
            var meshPoint = mesh.ClosestMeshPoint(lineEnd, 0);
            return mesh.NormalAt(meshPoint);
        }

        /// <summary>
        /// Finds the "average" normal of a mesh
        /// </summary>
        private static Vector3d ComputeAverageNormal(Mesh mesh)
        {
            // If the normals cancel out, the result stays zero.
            var averageNormal = Vector3d.Zero;
            foreach (var normal in mesh.Normals)
            {
                averageNormal += normal;
            }

            averageNormal.Unitize();
            return averageNormal;
        }
    }

    /// <summary>
    /// Depth is expected to equal DepthUp plus DepthDown. Plane and Circle are rebuilt on every
    /// access.
    /// </summary>
    internal class GemInfo
    {
        public Point3d Origin { get; }
        /// <summary>
        /// The same point as Origin.
        /// </summary>
        public Point3d Center => Origin;
        public Vector3d Normal { get; }
        public double Diameter { get; }
        /// <summary>
        /// The clearance kept free around the gem; zero for placeholder circles.
        /// </summary>
        public double OffsetRadius { get; }
        /// <summary>
        /// The document object that shows this gem or circle, when there is one.
        /// </summary>
        public Guid? GemMeshId { get; set; }
        public double Radius => Diameter / 2.0;
        public double Depth { get; }
        public double DepthUp { get; }
        public double DepthDown { get; }

        public Plane Plane => new Plane(Origin, Normal);
        public Circle Circle => new Circle(Plane, Radius);

        public GemInfo(Point3d origin, Vector3d normal, double diameter, double depth, double depthUp, double depthDown)
        {
            Origin = origin;
            Normal = normal;
            Diameter = diameter;
            Depth = depth;
            DepthUp = depthUp;
            DepthDown = depthDown;
        }

        public GemInfo(Point3d origin, Vector3d normal, double diameter, double offsetRadius)
        {
            Origin = origin;
            Normal = normal;
            Diameter = diameter;
            OffsetRadius = offsetRadius;
        }
    }
}
