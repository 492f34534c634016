using Rhino.Geometry;

namespace LorleLix.Subcommands.RingRail;

/// <summary>
/// This selects whether a ring size value is read as a diameter or as a circumference.
/// </summary>
public enum RingMeasurementKind
{
    Diameter,
    Circumference
}
