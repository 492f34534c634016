/*
 * Places block instances of generated geometry in a Rhino document and reuses an instance
 * definition when one with the derived name exists. The IGeometryCreator overload builds the
 * geometry and passes its name on. Definitions are named "__jt_" plus the geometry name, and
 * gem_on_surface definitions also get a fresh Guid suffix and their own per-object attributes.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using LorleLix.Common.Geometry;

namespace LorleLix.Common.Blocks
{
    internal static class BlockManager
    {
        private const string GemOnSurfaceGeometryName = "gem_on_surface";

        public static Guid AddOrRegisterBlock(
            RhinoDoc doc,
            IGeometryCreator geometryCreator,
            Transform transform)
        {
            // CreateGeometry runs on every call, even when an existing definition is then reused
            // and the new geometry goes unused.
            return AddOrRegisterBlock(doc, geometryCreator.GeometryName, geometryCreator.CreateGeometry(doc), transform);
        }

        public static Guid AddOrRegisterBlock(
            RhinoDoc doc,
            string geometryName,
            GeometryBase[] geometry,
            Transform transform)
        {
            var blockName = BuildInstanceDefinitionName(geometryName);
            // For gem_on_surface the name carries a new Guid, so Find does not match it and each
            // call adds a new definition.
            var existingIdef = doc.InstanceDefinitions.Find(blockName);
            if (existingIdef != null)
            {
                return doc.Objects.AddInstanceObject(
                    existingIdef.Index, transform);
            }

            int idefIndex;
            if (string.Equals(geometryName, GemOnSurfaceGeometryName, StringComparison.Ordinal))
            {
                var attributes = new ObjectAttributes[geometry.Length];
                for (var i = 0; i < geometry.Length; i++)
                {
                    // Color and material come from the parent, so each instance's own color and
                    // material show on the block contents.
                    attributes[i] = doc.CreateDefaultAttributes();
                    attributes[i].ColorSource = ObjectColorSource.ColorFromParent;
                    attributes[i].MaterialSource = ObjectMaterialSource.MaterialFromParent;
                }

                idefIndex = doc.InstanceDefinitions.Add(
                    blockName,
                    "LorleLix-generated block",
                    Point3d.Origin,
                    geometry,
                    attributes);
            }
            else
            {
                idefIndex = doc.InstanceDefinitions.Add(
                    blockName,
                    "LorleLix-generated block",
                    Point3d.Origin,
                    geometry);
            }

            return doc.Objects.AddInstanceObject(idefIndex, transform);
        }

        private static string BuildInstanceDefinitionName(string geometryName)
        {
            var baseName = "__jt_" + geometryName;
            if (!string.Equals(geometryName, GemOnSurfaceGeometryName, StringComparison.Ordinal))
            {
                return baseName;
            }

            // The Guid "N" format is 32 hex digits with no hyphens, so the name is
            // __jt_gem_on_surface_ followed by those 32 characters.
            return baseName + "_" + Guid.NewGuid().ToString("N");
        }
    }
}
