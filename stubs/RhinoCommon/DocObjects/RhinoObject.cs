// Stand-in for the CAD host's SDK: document objects, their attributes and references to them.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Curve = 4,
        Surface = 8,
        Brep = 16,
        Mesh = 32,
        InstanceReference = 4096,
        SubD = 262144,
        PolysrfFilter = 2097152,
        AnyObject = 4294967295,
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1,
        ColorFromMaterial = 2,
        ColorFromParent = 3,
    }

    public enum ObjectMaterialSource
    {
        MaterialFromLayer = 0,
        MaterialFromObject = 1,
        MaterialFromParent = 3,
    }

    public class ObjectAttributes : Runtime.CommonObject
    {
        public string Name { get; set; } = string.Empty;
        public ObjectColorSource ColorSource { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = id;
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        internal RhinoDoc Document { get; }
        public Guid Id { get; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public bool IsValid => !IsDeleted && Geometry != null && Geometry.IsValid;
        internal bool IsDeleted { get; set; }
        internal bool IsSelected { get; set; }

        public ObjectType ObjectType => TypeOf(Geometry);

        internal static RhinoObject Create(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes) =>
            geometry is InstanceReferenceGeometry reference
                ? new InstanceObject(doc, id, reference, attributes)
                : new RhinoObject(doc, id, geometry, attributes);

        internal static ObjectType TypeOf(GeometryBase geometry) => geometry switch
        {
            Mesh => ObjectType.Mesh,
            Curve => ObjectType.Curve,
            Brep => ObjectType.Brep,
            Surface => ObjectType.Surface,
            InstanceReferenceGeometry => ObjectType.InstanceReference,
            _ => ObjectType.None,
        };

        /// <summary>Whether the object passes a getter's geometry filter.</summary>
        internal bool Passes(ObjectType filter)
        {
            if (filter == ObjectType.None || filter == ObjectType.AnyObject)
            {
                return true;
            }

            return (ObjectType & filter) != 0;
        }
    }

    public class ObjRef
    {
        private readonly RhinoObject rhinoObject;

        internal ObjRef(RhinoObject rhinoObject)
        {
            this.rhinoObject = rhinoObject;
        }

        public RhinoObject Object() => rhinoObject;

        public GeometryBase Geometry() => rhinoObject?.Geometry;
    }
}
