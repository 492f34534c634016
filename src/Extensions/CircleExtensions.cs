using Rhino.Geometry;

namespace LorleLix.Extensions;

internal static class CircleExtensions
{
    /// <summary>
    /// The circle moved along its normal by the offset; a negative offset moves it the other way.
    /// </summary>
    public static Circle CreateOffset(this Circle circle, double offset)
    {
        return new Circle(new Plane(circle.Center + circle.Normal * offset, circle.Normal), circle.Diameter / 2.0);
    }

    /// <summary>
    /// The circle with the same plane and centre and its radius multiplied by the scale.
    /// </summary>
    public static Circle CreateScaled(this Circle circle, double scale)
    {
        return new Circle(new Plane(circle.Center, circle.Normal), circle.Diameter / 2.0 * scale);
    }
}
