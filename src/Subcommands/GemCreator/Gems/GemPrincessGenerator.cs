using System.Collections.Generic;
using LorleLix.Licensing;
using Rhino.Geometry;

namespace LorleLix.Subcommands.GemCreator.Gems;

/// <summary>
/// Generates a Princess-cut gemstone: a square brilliant with a deep pavilion.
/// </summary>
internal class GemPrincessGenerator : GemKernelGenerator
{
    /// <summary>
    /// A one-carat princess: 5.5 by 5.5 mm, 4.0 mm deep.
    /// </summary>
    public override double DefaultLength => 5.5;
    public override double DefaultWidth => 5.5;
    public override double DefaultDepth => 4.0;
    public override string GeometryName => "gem_princess";

    protected override KernelSizes NativeSizes => NativeBridge.NG_GetGemPrincessKernelSizes;
    protected override KernelBuild NativeBuild => NativeBridge.NG_BuildGemPrincessKernel;

    /// <summary>
    /// The square's corners and edge midpoints, so each side carries two pavilion facets.
    /// </summary>
    protected override IReadOnlyList<Point3d> Outline() => new[]
    {
        new Point3d(0.5, -0.5, 0), new Point3d(0.5, 0, 0), new Point3d(0.5, 0.5, 0), new Point3d(0, 0.5, 0),
        new Point3d(-0.5, 0.5, 0), new Point3d(-0.5, 0, 0), new Point3d(-0.5, -0.5, 0), new Point3d(0, -0.5, 0),
    };

    protected override IReadOnlyList<Ring> Profile() => new[]
    {
        new Ring(0, -0.73), new Ring(0.45, -0.45), new Ring(1, -0.01),
        new Ring(1, 0.01), new Ring(0.8, 0.17), new Ring(0.62, 0.27), new Ring(0, 0.27),
    };
}
