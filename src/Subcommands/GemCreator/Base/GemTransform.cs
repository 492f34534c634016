using Rhino.Geometry;

namespace LorleLix.Subcommands.GemCreator.Base;

internal static class GemTransform
{
    /// <summary>
    /// Scales the unit gem per axis, rotates it from world Z to the up vector, then moves it to the
    /// center. Example: x=2, y=1, z=0.5 gives a 2 by 1 by 0.5 gem.
    /// </summary>
    public static Transform Create(Vector3d center, Vector3d up, double x, double y, double z)
    {
        var toCenter = Transform.Translation(center);
        var scaleToSize = Transform.Scale(Plane.WorldXY, x, y, z);
        var toUp = Transform.Rotation(Vector3d.ZAxis, up, Point3d.Origin);

        // With this product order the scale applies first, then the rotation, then the
        // translation.
        return toCenter * toUp * scaleToSize;
    }

    public static Transform CreateRound(Vector3d center, Vector3d up, double diameter, double depth)
    {
        return Create(center, up, diameter, diameter, depth);
    }
}
