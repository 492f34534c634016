// Stand-in for the CAD host's SDK: block (instance) definitions and their instances.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public sealed class InstanceDefinition
    {
        private readonly RhinoObject[] objects;

        internal InstanceDefinition(int index, string name, RhinoObject[] objects)
        {
            Index = index;
            Name = name;
            this.objects = objects;
        }

        public int Index { get; }

        /// <summary>
        /// Internal here, whereas Rhino's InstanceDefinition exposes its name publicly.
        /// </summary>
        internal string Name { get; }

        public RhinoObject[] GetObjects() => objects.ToArray();
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, Guid id, InstanceReferenceGeometry geometry, ObjectAttributes attributes)
            : base(doc, id, geometry, attributes)
        {
        }

        public InstanceDefinition InstanceDefinition => ((InstanceReferenceGeometry)Geometry).Definition;

        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
    }

    /// <summary>The geometry of a block instance: its definition placed by a transform.</summary>
    internal sealed class InstanceReferenceGeometry : GeometryBase
    {
        internal InstanceReferenceGeometry(InstanceDefinition definition, Transform xform)
        {
            Definition = definition;
            Xform = xform;
        }

        internal InstanceDefinition Definition { get; }

        internal Transform Xform { get; private set; }

        internal override IEnumerable<Point3d> BoxPoints() =>
            Definition.GetObjects().SelectMany(o => o.Geometry.BoxPoints()).Select(p => Xform * p);

        internal override void ApplyTransform(Transform xform) => Xform = xform * Xform;

        internal override GeometryBase DuplicateCore() => new InstanceReferenceGeometry(Definition, Xform);
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class InstanceDefinitionTable
    {
        private readonly RhinoDoc doc;
        private readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        internal InstanceDefinition this[int index] => definitions[index];

        public InstanceDefinition Find(string instanceDefinitionName) =>
            definitions.FirstOrDefault(d => string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The description is stored nowhere in this stub, unlike Rhino, whose definitions keep it.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry) =>
            Add(name, description, basePoint, geometry, null);

        /// <summary>Returns the new definition's index, or -1 when the name is taken or there is no geometry.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var parts = geometry?.Where(g => g != null).ToList() ?? new List<GeometryBase>();
            if (Find(name) != null || parts.Count == 0)
            {
                return -1;
            }

            var attributeList = attributes?.ToList();
            var toBase = Transform.Translation(Point3d.Origin - basePoint);
            var objects = parts.Select((g, i) =>
            {
                var copy = g.Duplicate();
                copy.Transform(toBase);
                return RhinoObject.Create(doc, Guid.NewGuid(), copy, attributeList != null && i < attributeList.Count ? attributeList[i] : null);
            }).ToArray();
            definitions.Add(new InstanceDefinition(definitions.Count, name, objects));
            return definitions.Count - 1;
        }
    }
}
