using System;
using System.Collections.Generic;
using System.Linq;
using LorleLix.Licensing;
using Rhino.Geometry;

namespace LorleLix.Subcommands.GemCreator.Gems;

/// <summary>
/// Generates a Marquise-cut gemstone: a pointed ellipse with a brilliant crown and pavilion.
/// </summary>
internal class GemMarquiseGenerator : GemKernelGenerator
{
    private const int PointsPerSide = 16;

    /// <summary>
    /// A one-carat marquise: 10.0 by 5.0 mm, 3.0 mm deep.
    /// </summary>
    public override double DefaultLength => 10.0;
    public override double DefaultWidth => 5.0;
    public override double DefaultDepth => 3.0;
    public override string GeometryName => "gem_marquise";

    protected override KernelSizes NativeSizes => NativeBridge.NG_GetGemMarquiseKernelSizes;
    protected override KernelBuild NativeBuild => NativeBridge.NG_BuildGemMarquiseKernel;

    /// <summary>
    /// Each side is x = 0.5 cos(pi y), which meets the other side at an angle in the tips at
    /// y = -0.5 and 0.5.
    /// </summary>
    protected override IReadOnlyList<Point3d> Outline()
    {
        var right = Enumerable.Range(0, PointsPerSide)
            .Select(i => -0.5 + (double)i / PointsPerSide)
            .Select(y => new Point3d(0.5 * Math.Cos(Math.PI * y), y, 0));
        var left = Enumerable.Range(0, PointsPerSide)
            .Select(i => 0.5 - (double)i / PointsPerSide)
            .Select(y => new Point3d(-0.5 * Math.Cos(Math.PI * y), y, 0));
        return right.Concat(left).ToList();
    }

    protected override IReadOnlyList<Ring> Profile() => new[]
    {
        new Ring(0, -0.73), new Ring(0.5, -0.4), new Ring(1, -0.01),
        new Ring(1, 0.01), new Ring(0.8, 0.17), new Ring(0.55, 0.27), new Ring(0, 0.27),
    };
}
