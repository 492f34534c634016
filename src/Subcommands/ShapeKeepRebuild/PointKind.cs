/*
 * Point classifications numbered from zero in declaration order; reordering changes their values.
 */
namespace LorleLix.Subcommands.ShapeKeepRebuild;

internal enum PointKind
{
    First,
    Last,
    Corner,
    Curvature,
    Generic
}
