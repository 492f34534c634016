using System.Collections.Generic;
using LorleLix.Licensing;
using Rhino.Geometry;

namespace LorleLix.Subcommands.GemCreator.Gems;

/// <summary>
/// Generates an Emerald-cut gemstone: a step cut on a rectangle with cut corners.
/// </summary>
internal class GemEmeraldGenerator : GemKernelGenerator
{
    /// <summary>
    /// How far each corner is cut back along both edges, as a share of the unit size.
    /// </summary>
    private const double CornerCut = 0.15;

    /// <summary>
    /// A one-carat emerald cut: 7.0 by 5.0 mm, 3.3 mm deep.
    /// </summary>
    public override double DefaultLength => 7.0;
    public override double DefaultWidth => 5.0;
    public override double DefaultDepth => 3.3;
    public override string GeometryName => "gem_emerald";

    protected override KernelSizes NativeSizes => NativeBridge.NG_GetGemEmeraldKernelSizes;
    protected override KernelBuild NativeBuild => NativeBridge.NG_BuildGemEmeraldKernel;

    protected override IReadOnlyList<Point3d> Outline()
    {
        const double a = 0.5, b = 0.5 - CornerCut;
        return new[]
        {
            new Point3d(a, -b, 0), new Point3d(a, b, 0), new Point3d(b, a, 0), new Point3d(-b, a, 0),
            new Point3d(-a, b, 0), new Point3d(-a, -b, 0), new Point3d(-b, -a, 0), new Point3d(b, -a, 0),
        };
    }

    /// <summary>
    /// Three steps on the crown and three on the pavilion, as a step cut has.
    /// </summary>
    protected override IReadOnlyList<Ring> Profile() => new[]
    {
        new Ring(0, -0.73), new Ring(0.25, -0.62), new Ring(0.5, -0.45), new Ring(0.75, -0.25), new Ring(1, -0.01),
        new Ring(1, 0.01), new Ring(0.85, 0.12), new Ring(0.72, 0.2), new Ring(0.62, 0.27), new Ring(0, 0.27),
    };
}
