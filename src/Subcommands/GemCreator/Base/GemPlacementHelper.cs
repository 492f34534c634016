/*
 * Converts a mouse event into a point on the active construction plane by intersecting the view's
 * pick ray with that plane. Returns false, with both outputs Unset, when there is no view or the
 * ray has no intersection with the plane.
 */
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;

namespace LorleLix.Subcommands.GemCreator.Base;

internal static class GemPlacementHelper
{
    public static bool TryGetCPlanePoint(MouseCallbackEventArgs e, out Point3d point, out Vector3d normal)
    {
        point = Point3d.Unset;
        normal = Vector3d.Unset;
        if (e.View == null)
            return false;

        var cplane = e.View.ActiveViewport.ConstructionPlane();
        var ray = e.View.MainViewport.ClientToWorld(e.ViewportPoint);
        // The ray comes from MainViewport, while the plane comes from ActiveViewport.
        if (!Intersection.LinePlane(ray, cplane, out var rayDist))
            return false;

        point = ray.PointAt(rayDist);
        normal = cplane.Normal;
        return true;
    }
}
