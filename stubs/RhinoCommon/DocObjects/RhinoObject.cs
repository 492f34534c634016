// Stand-in for the CAD host's SDK: document objects, their attributes and references to them.
using Rhino.Display;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render.CustomRenderMeshes;

namespace Rhino.DocObjects
{
    /// <summary>
    /// Only some of Rhino's object types are declared here, and those present carry the same flag
    /// values as in Rhino.
    /// </summary>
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
        ColorFromParent = 3,
    }

    public enum ObjectMaterialSource
    {
        MaterialFromLayer = 0,
        MaterialFromParent = 3,
    }

    public class ObjectAttributes : Runtime.CommonObject
    {
        private readonly Dictionary<string, string> userStrings = new Dictionary<string, string>();

        /// <summary>
        /// Internal here, whereas Rhino's ObjectAttributes has a public constructor, so code
        /// outside the stub cannot create one with new.
        /// </summary>
        internal ObjectAttributes()
        {
        }

        public string Name { get; set; } = string.Empty;
        public ObjectColorSource ColorSource { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }

        public string GetUserString(string key) => userStrings.TryGetValue(key, out var value) ? value : null;

        public bool SetUserString(string key, string value)
        {
            userStrings[key] = value;
            return true;
        }

        public ObjectAttributes Duplicate()
        {
            var copy = new ObjectAttributes { Name = Name, ColorSource = ColorSource, MaterialSource = MaterialSource };
            foreach (var pair in userStrings)
            {
                copy.userStrings[pair.Key] = pair.Value;
            }

            copy.CopyUserDataFrom(this);
            return copy;
        }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject theObject)
        {
            TheObject = theObject;
        }

        public RhinoObject TheObject { get; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoDoc document)
        {
            Document = document;
        }

        public RhinoDoc Document { get; }
    }

    public sealed class ViewportInfo
    {
        /// <summary>
        /// The viewport is ignored, so this ViewportInfo holds no projection, unlike Rhino's, which
        /// copies it from the viewport.
        /// </summary>
        public ViewportInfo(RhinoViewport rhinoViewport)
        {
        }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs()
        {
        }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs()
        {
        }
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

        public RhinoDoc Document { get; }
        public Guid Id { get; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public bool IsValid => !IsDeleted && Geometry != null && Geometry.IsValid;
        internal bool IsDeleted { get; set; }
        public bool IsHidden { get; internal set; }
        internal bool IsSelected { get; set; }

        public ObjectType ObjectType => TypeOf(Geometry);

        /// <summary>The meshes the object renders with: a mesh itself, a brep's meshes, none for other geometry.</summary>
        public Mesh[] GetMeshes(MeshType meshType) => Geometry switch
        {
            Mesh mesh => new[] { mesh },
            Brep brep => Rhino.Geometry.Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh),
            _ => Array.Empty<Mesh>(),
        };

        /// <summary>
        /// Only the mesh type is used here. The viewport, ancestry, flags, plug-in and attributes
        /// change nothing, unlike Rhino, where they steer which render meshes come back. Each mesh
        /// from GetMeshes, made anew for a brep on every call, becomes an instance with only its
        /// mesh set.
        /// </summary>
        public RenderMeshes RenderMeshes(MeshType mt, ViewportInfo vp, List<InstanceObject> ancestry, ref RenderMeshProvider.Flags flags, PlugIn plugin, DisplayPipelineAttributes attrs) =>
            new RenderMeshes(GetMeshes(mt).Select(m => new Instance(m)).ToList());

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
            SubD => ObjectType.SubD,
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

            // As in the host, a brep passes the surface filter with one face and the polysurface
            // filter with more.
            if (Geometry is Brep brep && (filter & (ObjectType.Surface | ObjectType.PolysrfFilter)) != 0)
            {
                var faceCount = brep.faces.Count;
                return (filter & ObjectType.Brep) != 0 || (faceCount == 1 ? (filter & ObjectType.Surface) != 0 : (filter & ObjectType.PolysrfFilter) != 0);
            }

            return (ObjectType & filter) != 0;
        }
    }

    public class ObjRef
    {
        private readonly RhinoObject rhinoObject;

        public ObjRef(RhinoObject rhinoObject)
        {
            this.rhinoObject = rhinoObject;
        }

        public ObjRef(RhinoDoc doc, Guid id)
            : this(doc.Objects.FindId(id))
        {
        }

        public Guid ObjectId => rhinoObject?.Id ?? Guid.Empty;

        public RhinoObject Object() => rhinoObject;

        public GeometryBase Geometry() => rhinoObject?.Geometry;

        public Mesh Mesh() => Geometry() as Mesh;

        public Curve Curve() => Geometry() as Curve;

        public SubD SubD() => Geometry() as SubD;

        /// <summary>The surface, or the one face of a single-face brep.</summary>
        public Surface Surface() => Geometry() switch
        {
            Surface surface => surface,
            Brep { faces.Count: 1 } brep => brep.faces[0].Surface,
            _ => null,
        };

        /// <summary>The brep, or a surface as a brep.</summary>
        public Brep Brep() => Geometry() switch
        {
            Brep brep => brep,
            Surface surface => surface.ToBrep(),
            _ => null,
        };
    }
}

namespace Rhino.Render.CustomRenderMeshes
{
    using System.Collections;
    using Rhino.Geometry;

    public abstract class RenderMeshProvider
    {
        [Flags]
        public enum Flags
        {
            None = 0,
        }
    }

    public class Instance
    {
        internal Instance(Mesh mesh)
        {
            Mesh = mesh;
        }

        public Mesh Mesh { get; }
    }

    public class RenderMeshes : IEnumerable<Instance>
    {
        private readonly List<Instance> instances;

        internal RenderMeshes(List<Instance> instances)
        {
            this.instances = instances;
        }

        public IEnumerator<Instance> GetEnumerator() => instances.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
