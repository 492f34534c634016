/*
 * Supplies named geometry; the name keys the block definition that BlockManager reuses.
 */
using Rhino;
using Rhino.Geometry;

namespace LorleLix.Common.Geometry
{
    public interface IGeometryCreator
    {
        string GeometryName { get; }
        GeometryBase[] CreateGeometry(RhinoDoc doc);
    }
}
