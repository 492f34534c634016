// Stand-in for the CAD host's SDK: the document's object table.
using System.Collections;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc doc;
        private readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        /// <summary>The live objects in the order they were added; input positions count from 1 in this order.</summary>
        internal IReadOnlyList<RhinoObject> Live => objects.Where(o => !o.IsDeleted).ToList();

        public RhinoObject FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id && !o.IsDeleted);

        internal RhinoObject AddObject(RhinoObject obj)
        {
            objects.Add(obj);
            doc.RaiseAdd(obj);
            return obj;
        }

        internal Guid AddGeometry(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null)
            {
                return Guid.Empty;
            }

            var copy = geometry.Duplicate();
            // As the host does, a mesh added without vertex normals gets them.
            if (copy is Mesh mesh && mesh.Normals.Count != mesh.Vertices.Count)
            {
                mesh.Normals.ComputeNormals();
            }

            return AddObject(RhinoObject.Create(doc, Guid.NewGuid(), copy, attributes)).Id;
        }

        public Guid Add(GeometryBase geometry) => AddGeometry(geometry, null);

        public Guid AddBrep(Brep brep) => AddGeometry(brep, null);

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => AddGeometry(geometry, attributes?.Duplicate());

        public bool Hide(Guid objectId, bool ignoreLayerMode) => Hide(FindId(objectId), ignoreLayerMode);

        public bool Hide(RhinoObject obj, bool ignoreLayerMode) => SetHidden(obj, true);

        public bool Show(Guid objectId, bool ignoreLayerMode) => Show(FindId(objectId), ignoreLayerMode);

        public bool Show(RhinoObject obj, bool ignoreLayerMode) => SetHidden(obj, false);

        private static bool SetHidden(RhinoObject obj, bool hidden)
        {
            if (obj == null || obj.IsDeleted || obj.IsHidden == hidden)
            {
                return false;
            }

            obj.IsHidden = hidden;
            obj.IsSelected = false;
            return true;
        }

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) =>
            AddGeometry(new InstanceReferenceGeometry(doc.InstanceDefinitions[instanceDefinitionIndex], instanceXform), null);

        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null)
            {
                return false;
            }

            obj.IsDeleted = true;
            obj.IsSelected = false;
            doc.RaiseDelete(obj);
            return true;
        }

        public bool Delete(ObjRef objref, bool quiet) => Delete(objref.ObjectId, quiet);

        /// <summary>
        /// The circle is stored as a NURBS curve here, unlike Rhino, which adds it as an arc curve.
        /// </summary>
        public Guid AddCircle(Circle circle) => Add(circle.ToNurbsCurve());

        /// <summary>Deselects every object; returns how many were selected.</summary>
        public int UnselectAll()
        {
            var selected = Live.Where(o => o.IsSelected).ToList();
            selected.ForEach(o => o.IsSelected = false);
            if (selected.Count > 0)
            {
                doc.RaiseDeselectAll();
            }

            return selected.Count;
        }

        /// <summary>Transforms a copy of the geometry; replacing keeps the object's id.</summary>
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            if (obj == null || obj.IsDeleted)
            {
                return Guid.Empty;
            }

            var geometry = obj.Geometry.Duplicate();
            geometry.Transform(xform);
            if (!deleteOriginal)
            {
                return AddGeometry(geometry, obj.Attributes);
            }

            obj.Geometry = geometry;
            doc.RaiseReplace();
            return obj.Id;
        }

        public Guid Transform(ObjRef objref, Transform xform, bool deleteOriginal) => Transform(objref.Object(), xform, deleteOriginal);

        public IEnumerator<RhinoObject> GetEnumerator() => Live.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
