/*
 * Builds a placement transform; the rightmost factor applies first, so the model is shifted in Z,
 * scaled by diameter, rotated so Z points along the normal, then moved to center.
 */
using System.Runtime.CompilerServices;
using Rhino.Geometry;

namespace LorleLix.Subcommands.GemOnSurface;

static class GemTransform
{
    public static Transform CreateTransform(Point3d center, Vector3d normal, double diameter, int mode, bool flip, double zOffset)
    {
        // The shift is applied before scaling, so it grows with diameter: TableToSurface with
        // diameter 2 and zOffset 0 lowers the gem by 0.32.
        var zTranslation = mode == GemOnSurfaceSettings.GirdleToSurface ? 0 : -0.16;
        zTranslation += zOffset;

        if (flip)
            normal *= -1;

        return
            Transform.Translation(center.X, center.Y, center.Z) *
            Transform.Rotation(Vector3d.ZAxis, normal, Point3d.Origin) *
            Transform.Scale(Plane.WorldXY, diameter, diameter, diameter) *
            Transform.Translation(0, 0, zTranslation);
    }
}
