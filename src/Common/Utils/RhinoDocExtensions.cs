using System;
using LorleLix.Common.Blocks;
using LorleLix.Common.Geometry;
using Rhino;
using Rhino.Geometry;

namespace LorleLix.Common.Utils;

internal static class RhinoDocExtensions
{
    /// <summary>
    /// Adds the creator's geometry placed by the transform: in block mode as an instance of its
    /// block definition, otherwise as one object per part. Returns the id of the block instance,
    /// or of the object added for the first part.
    /// </summary>
    public static Guid AddGeometry(this RhinoDoc doc, IGeometryCreator geometryCreator, Transform transform, bool blockMode)
    {
        if (blockMode)
        {
            return BlockManager.AddOrRegisterBlock(doc, geometryCreator, transform);
        }

        var firstId = Guid.Empty;
        foreach (var geometry in geometryCreator.CreateGeometry(doc))
        {
            // A part may be missing, such as a gem without a girdle curve.
            if (geometry == null)
            {
                continue;
            }

            geometry.Transform(transform);
            var id = doc.Objects.Add(geometry);
            if (firstId == Guid.Empty)
            {
                firstId = id;
            }
        }

        return firstId;
    }
}
