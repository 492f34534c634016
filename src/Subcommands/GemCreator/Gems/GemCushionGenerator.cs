using System;
using System.Collections.Generic;
using System.Linq;
using LorleLix.Licensing;
using Rhino.Geometry;

namespace LorleLix.Subcommands.GemCreator.Gems;

/// <summary>
/// Generates a Cushion-cut gemstone: a rounded square outline with a brilliant crown and pavilion.
/// </summary>
internal class GemCushionGenerator : GemKernelGenerator
{
    private const int OutlinePointCount = 32;

    /// <summary>
    /// A one-carat cushion: 6.0 by 5.5 mm, 3.7 mm deep.
    /// </summary>
    public override double DefaultLength => 6.0;
    public override double DefaultWidth => 5.5;
    public override double DefaultDepth => 3.7;
    public override string GeometryName => "gem_cushion";

    protected override KernelSizes NativeSizes => NativeBridge.NG_GetGemCushionKernelSizes;
    protected override KernelBuild NativeBuild => NativeBridge.NG_BuildGemCushionKernel;

    /// <summary>
    /// The superellipse |x|^4 + |y|^4 = 0.5^4: a square with rounded corners.
    /// </summary>
    protected override IReadOnlyList<Point3d> Outline() => Enumerable.Range(0, OutlinePointCount).Select(i =>
    {
        var angle = 2.0 * Math.PI * i / OutlinePointCount;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        return new Point3d(0.5 * Math.Sign(cos) * Math.Sqrt(Math.Abs(cos)), 0.5 * Math.Sign(sin) * Math.Sqrt(Math.Abs(sin)), 0);
    }).ToList();

    protected override IReadOnlyList<Ring> Profile() => new[]
    {
        new Ring(0, -0.73), new Ring(0.5, -0.4), new Ring(1, -0.01),
        new Ring(1, 0.01), new Ring(0.8, 0.17), new Ring(0.55, 0.27), new Ring(0, 0.27),
    };
}
