/*
 * Finds where a line first comes near a picked surface, brep, SubD or mesh. PointProviders wraps
 * the object in an IPointProvider, and ClosestPointOnRay then marches from the line's To end
 * toward From, asking the provider for the closest point at each step, so the hit it returns is
 * the one nearest To.
 */
using System.Linq;
using Rhino.Geometry;

namespace LorleLix.Common.Analysis
{
    internal static class PointProviders
    {
        /// <summary>
        /// Chooses the provider by object type and turns a SubD into a brep once, here; any other
        /// type throws ArgumentException.
        /// </summary>
        public static IPointProvider CreateProvider(Rhino.DocObjects.ObjRef obj)
        {
            switch (obj.Object().ObjectType)
            {
                case Rhino.DocObjects.ObjectType.Surface:
                    return new PointOnSurfaceProvider(obj.Surface());
                case Rhino.DocObjects.ObjectType.Brep:
                    return new PointOnBrepProvider(obj.Brep());
                case Rhino.DocObjects.ObjectType.SubD:
                    return new PointOnBrepProvider(obj.SubD().ToBrep());
                case Rhino.DocObjects.ObjectType.Mesh:
                    return new PointOnMeshProvider(obj.Mesh());
                default:
                    throw new System.ArgumentException("Unsupported object type");
            }
        }
    }

    internal class PointOnSurfaceProvider : IPointProvider
    {
        private readonly Surface surface;

        public PointOnSurfaceProvider(Surface surface)
        {
            this.surface = surface;
        }

        public Point3d ClosestPoint(Point3d point)
        {
            surface.ClosestPoint(point, out var u, out var v);
            return surface.PointAt(u, v);
        }

        /// <summary>
        /// Repeats the closest-point search to get u,v, so the normal is taken where the input
        /// point projects onto the surface, not at the input point itself.
        /// </summary>
        public Vector3d NormalAt(Point3d point)
        {
            surface.ClosestPoint(point, out var u, out var v);
            return surface.NormalAt(u, v);
        }
    }

    internal class PointOnBrepProvider : IPointProvider
    {
        private readonly Brep brep;

        public PointOnBrepProvider(Brep brep)
        {
            this.brep = brep;
        }

        public Point3d ClosestPoint(Point3d point)
        {
            return brep.ClosestPoint(point);
        }

        /// <summary>
        /// Uses the underlying surface of the closest face and ignores trims; the normal is turned
        /// round where the face is reversed against its surface. A brep with no faces makes First
        /// throw.
        /// </summary>
        public Vector3d NormalAt(Point3d point)
        {
            // Every face is measured against its untrimmed surface and then sorted by squared
            // distance, so the cost of each call grows with the face count.
            var leastDst = brep.Faces.Select(face =>
            {
                var surf = face.UnderlyingSurface();
                surf.ClosestPoint(point, out var u, out var v);
                var surfPt = surf.PointAt(u, v);
                var distance = surfPt.DistanceToSquared(point);
                return (u, v, surf, face.OrientationIsReversed, distance);
            }).OrderBy(s => s.distance).First();

            var normal = leastDst.surf.NormalAt(leastDst.u, leastDst.v);
            return leastDst.OrientationIsReversed ? normal * -1 : normal;
        }
    }

    internal class PointOnMeshProvider : IPointProvider
    {
        private readonly Mesh mesh;

        public PointOnMeshProvider(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public Point3d ClosestPoint(Point3d point)
        {
            return mesh.ClosestPoint(point);
        }

        public Vector3d NormalAt(Point3d point)
        {
            // A maximum distance of 0 makes ClosestMeshPoint search without a distance limit.
            var meshPoint = mesh.ClosestMeshPoint(point, 0);
            return mesh.NormalAt(meshPoint);
        }
    }

    internal class Raycast
    {
        /// <summary>
        /// Samples points every 0.1 units from To toward From and returns the first surface point
        /// within a squared distance of 0.1 (about 0.316) of a sample, or Point3d.Unset if none
        /// comes that close; with To at the origin and From at (0,0,10), the samples run z = 0, 0.1
        /// … 9.6, about 97 of them, because the loop stops once a sample is within about 0.316 of
        /// From.
        /// </summary>
        public static Point3d ClosestPointOnRay(IPointProvider pointProvider, Line ray)
        {
            var increment = ray.From - ray.To;
            increment.Unitize();
            increment *= 0.1; // move along the vector, by steps of 0.1 mm

            var worldCastPoint = new Vector3d(ray.To);
            var sceneCastPoint = new Vector3d(ray.From);

            while ((worldCastPoint - sceneCastPoint).SquareLength > 0.1)
            {
                var pt = new Point3d(worldCastPoint);
                var closestPoint = pointProvider.ClosestPoint(pt);

                if (closestPoint.DistanceToSquared(pt) < 0.1)
                {
                    return closestPoint;
                }

                worldCastPoint += increment;
            }

            return Point3d.Unset;
        }
    }

    internal interface IPointProvider
    {
        Point3d ClosestPoint(Point3d point);
        Vector3d NormalAt(Point3d point);
    }

}
