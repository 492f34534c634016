/*
 * Gem generators supply default length, width and depth, build a gem model, and compute a
 * transform from a centre, up vector and dimensions.
 */
namespace LorleLix.Subcommands.GemCreator.Base;

using global::LorleLix.Common.Geometry;
using Rhino.Geometry;

/// <summary>
/// Shared GemCreator contract for shape-specific generators.
/// </summary>
public interface IGemGenerator : IGeometryCreator
{
    double DefaultLength { get; }
    double DefaultWidth { get; }
    double DefaultDepth { get; }
    GemModel GenerateGem();
    Transform CreateTransform(Vector3d center, Vector3d up, double length, double width, double depth);
}
