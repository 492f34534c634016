/*
 * Keeps the state for one object that is moved along the normal of a base surface: the point on
 * that surface below it, the direction to move in, and duplicated meshes and geometry used only
 * for preview. The constructor builds the preview meshes from render meshes or, for block
 * instances, by flattening the block definition. It then merges them into one mesh and derives a
 * bounding box from it. GetTransform turns an offset into a translation along Normal, which both
 * the preview and the real move use. After the document object is transformed,
 * RefreshAfterTransform moves the cached copies by the same transform and finds a new base point
 * and normal.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using LorleLix.Common.Analysis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleLix.Subcommands.NormalMove
{
    internal class MovedObject
    {
        public ObjRef ObjectRef { get; private set; }
        public RhinoObject Object { get; private set; }
        public Point3d BasePoint { get; private set; }
        public Vector3d Normal { get; private set; }
        /// <summary>
        /// Null when no meshes could be gathered, for example for an object that has neither render
        /// meshes nor a block definition.
        /// </summary>
        public Mesh PreviewMesh { get; private set; }
        public IEnumerable<Mesh> PreviewMeshes { get; private set; }
        public GeometryBase PreviewGeometry { get; private set; }
        /// <summary>
        /// Unset when neither a preview mesh nor the geometry gives a valid box; the conduit then
        /// leaves this object out of its bounding box.
        /// </summary>
        public BoundingBox BaseBoundingBox { get; private set; }

        public MovedObject(ObjRef objRef, Point3d basePoint, Vector3d normal)
        {
            ObjectRef = objRef;
            BasePoint = basePoint;
            Normal = normal;
            Normal.Unitize();
            Object = objRef.Object();
            PreviewMeshes = BuildPreviewMeshes(Object);
            PreviewMesh = BuildMergedPreviewMesh(PreviewMeshes.ToArray());
            PreviewGeometry = Object?.Geometry?.Duplicate();
            BaseBoundingBox = BuildBoundingBox(Object, PreviewMesh);
        }

        public void RefreshAfterTransform(
            RhinoDoc doc,
            Guid transformedObjectId,
            IPointProvider pointProvider,
            Transform appliedTransform)
        {
            // Guid.Empty means the document transform produced no object; the old references and
            // preview state are then kept unchanged.
            if (transformedObjectId == Guid.Empty)
                return;

            var transformedObject = doc.Objects.FindId(transformedObjectId);
            if (transformedObject == null)
                return;

            Object = transformedObject;
            // The object is looked up again by the id the transform returned, so later moves and
            // hide or show calls act on the current document object.
            ObjectRef = new ObjRef(doc, transformedObjectId);

            // The cached copies are moved by the applied transform instead of being rebuilt, so
            // the preview starts from where the object now is.
            if (PreviewMesh != null)
                PreviewMesh.Transform(appliedTransform);

            if (PreviewMeshes != null)
            {
                foreach (var mesh in PreviewMeshes)
                {
                    if (mesh != null)
                        mesh.Transform(appliedTransform);
                }
            }

            if (PreviewGeometry != null)
                PreviewGeometry.Transform(appliedTransform);

            if (BaseBoundingBox.IsValid)
            {
                var box = BaseBoundingBox;
                box.Transform(appliedTransform);
                BaseBoundingBox = box;
            }

            // The new base point is the surface point closest to the centre of the moved object's
            // exact bounding box, the same rule the command used when the object was first picked.
            var currentCenter = transformedObject.Geometry.GetBoundingBox(true).Center;
            BasePoint = pointProvider.ClosestPoint(currentCenter);
            Normal = pointProvider.NormalAt(BasePoint);
            Normal.Unitize();
        }

        private static void CollectInstanceMeshes(InstanceObject instanceObject, Transform parentTransform, List<Mesh> meshes)
        {
            if (instanceObject?.InstanceDefinition == null)
                return;

            // Transforms compose from the outside in: for a block placed at (10, 0, 0) that
            // contains a nested block placed at (0, 5, 0), the nested meshes end up moved by (10,
            // 5, 0).
            var currentTransform = parentTransform * instanceObject.InstanceXform;
            var objects = instanceObject.InstanceDefinition.GetObjects();

            foreach (var obj in objects)
            {
                if (obj == null)
                    continue;

                if (obj is InstanceObject nestedInstance)
                {
                    CollectInstanceMeshes(nestedInstance, currentTransform, meshes);
                    continue;
                }

                if (obj.Geometry is Mesh mesh)
                {
                    // The mesh is duplicated before transforming, so the block definition's own
                    // geometry is not changed.
                    var meshCopy = mesh.DuplicateMesh();
                    meshCopy.Transform(currentTransform);
                    meshes.Add(meshCopy);
                    continue;
                }

                // Breps and surfaces are meshed with the fast render settings, and the new meshes
                // are owned here, so they are transformed in place. Curves, points and any other
                // geometry add nothing to the preview.
                if (obj.Geometry is Brep brep)
                {
                    var brepMeshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                    if (brepMeshes != null)
                    {
                        foreach (var meshPart in brepMeshes)
                        {
                            meshPart.Transform(currentTransform);
                            meshes.Add(meshPart);
                        }
                    }

                    continue;
                }

                if (obj.Geometry is Surface surface)
                {
                    var brepFromSurface = surface.ToBrep();
                    if (brepFromSurface != null)
                    {
                        var brepMeshes = Mesh.CreateFromBrep(brepFromSurface, MeshingParameters.FastRenderMesh);
                        if (brepMeshes != null)
                        {
                            foreach (var meshPart in brepMeshes)
                            {
                                meshPart.Transform(currentTransform);
                                meshes.Add(meshPart);
                            }
                        }
                    }
                }
            }
        }

        private static BoundingBox BuildBoundingBox(RhinoObject rhinoObject, Mesh previewMesh)
        {
            if (previewMesh != null)
            {
                // The fast, non-accurate box of the merged mesh is tried first, since it already
                // covers block contents flattened by CollectInstanceMeshes.
                var meshBox = previewMesh.GetBoundingBox(false);
                if (meshBox.IsValid)
                    return meshBox;
            }

            return rhinoObject?.Geometry?.GetBoundingBox(false) ?? BoundingBox.Unset;
        }

        private static IEnumerable<Mesh> BuildPreviewMeshes(RhinoObject rhinoObject)
        {
            if (rhinoObject == null)
                return Enumerable.Empty<Mesh>();

            // Render meshes come first, copied once into a list so later transforms move the same
            // copies. Block instances usually have none, so the definition is flattened instead.
            var meshes = rhinoObject.GetMeshes(MeshType.Render);
            if (meshes != null && meshes.Length > 0)
                return meshes.Select(m => m.DuplicateMesh()).ToList();

            if (rhinoObject is InstanceObject instanceObject)
            {
                var flattenMeshes = new List<Mesh>();
                CollectInstanceMeshes(instanceObject, Transform.Identity, flattenMeshes);
                return flattenMeshes;
            }

            return Enumerable.Empty<Mesh>();
        }

        private static Mesh BuildMergedPreviewMesh(Mesh[] meshes)
        {
            // Returns null both for an empty array and for one holding only nulls, so callers test
            // for null rather than for an empty mesh.
            if (meshes == null || meshes.Length == 0)
                return null;

            var merged = new Mesh();
            var hasValidMesh = false;
            foreach (var mesh in meshes)
            {
                if (mesh == null)
                    continue;

                merged.Append(mesh);
                hasValidMesh = true;
            }

            if (!hasValidMesh)
                return null;

            // Compact removes vertices that are no longer referenced after the appends.
            merged.Compact();

            return merged;
        }

        public Transform GetTransform(float offset)
        {
            // Scales Normal by offset: with Normal (0, 0, 1) and offset 2.5 the result is a move
            // of (0, 0, 2.5).
            return Transform.Translation(Normal * offset);
        }
    }
}
