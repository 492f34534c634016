// Stand-in for the CAD host's SDK: the common base of documents' geometry and attributes.
using Rhino.Collections;
using Rhino.Geometry;

namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        private ArchivableDictionary userDictionary;

        public virtual bool IsValid => true;

        public ArchivableDictionary UserDictionary => userDictionary ??= new ArchivableDictionary();

        internal void CopyUserDataFrom(CommonObject other)
        {
            userDictionary = other.userDictionary?.Clone();
        }

        /// <summary>
        /// Does nothing in this stub, unlike RhinoCommon, where Dispose releases the unmanaged
        /// object behind the geometry.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Rhino.Collections
{
    public class ArchivableDictionary
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal ArchivableDictionary()
        {
        }

        public object this[string key]
        {
            get => values[key];
            set => values[key] = value;
        }

        public bool ContainsKey(string key) => values.ContainsKey(key);

        internal ArchivableDictionary Clone()
        {
            var copy = new ArchivableDictionary();
            foreach (var pair in values)
            {
                copy.values[pair.Key] = pair.Value;
            }

            return copy;
        }
    }
}

namespace Rhino.Geometry
{
    public abstract class GeometryBase : Runtime.CommonObject
    {
        /// <summary>The points whose box is the geometry's box.</summary>
        internal abstract IEnumerable<Point3d> BoxPoints();

        internal abstract void ApplyTransform(Transform xform);

        internal abstract GeometryBase DuplicateCore();

        public virtual GeometryBase Duplicate()
        {
            var copy = DuplicateCore();
            copy.CopyUserDataFrom(this);
            return copy;
        }

        /// <summary>
        /// The accurate flag is ignored here, whereas RhinoCommon uses it to choose a tight box
        /// over a faster, possibly larger one.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPoints());

        /// <summary>The box aligned to the plane, in plane coordinates.</summary>
        public BoundingBox GetBoundingBox(Plane plane) => GetBoundingBox(Rhino.Geometry.Transform.ChangeBasis(Plane.WorldXY, plane));

        public BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(BoxPoints().Select(p => xform * p));

        public bool Transform(Transform xform)
        {
            ApplyTransform(xform);
            return true;
        }
    }
}
