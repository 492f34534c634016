using System;
using Rhino.Geometry;

namespace LorleLix.Common.Storage
{
    /// <summary>
    /// The gem record kept as XML in an object's user dictionary. The property names are the XML
    /// element names in saved documents.
    /// </summary>
    [Serializable]
    public class GemData
    {
        /// <summary>
        /// For a gem, its placed centre; for a placeholder circle, the circle's centre.
        /// </summary>
        public Point3d Origin { get; set; }

        public Vector3d Normal { get; set; }

        public GemKind GemKind { get; set; }

        public double Diameter { get; set; }

        /// <summary>
        /// The offset radius kept free around a gem; zero for placeholder circles.
        /// </summary>
        public double Clearance { get; set; }
    }
}
