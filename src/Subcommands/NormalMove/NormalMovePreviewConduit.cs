/*
 * Draws the normal-move preview: for each moved object a point at its base, a line along its
 * normal scaled by Offset, and its preview mesh wires shifted by the same translation. Offset is
 * shared by all objects and is set by the session before each redraw.
 */
using LorleLix.Common.Render;
using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;

namespace LorleLix.Subcommands.NormalMove
{
    internal class NormalMovePreviewConduit : BaseConduit
    {
        public float Offset { get; set; }
        private List<MovedObject> MovedObjects { get; }

        public NormalMovePreviewConduit(List<MovedObject> movedObjects) : base()
        {
            MovedObjects = movedObjects;
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            foreach (var movedObject in MovedObjects)
            {
                e.Display.DrawPoint(movedObject.BasePoint);
                e.Display.DrawLine(movedObject.BasePoint, movedObject.BasePoint + movedObject.Normal * Offset, FeedbackColor, 2);

                // Pushing the object's translation lets the cached meshes be drawn at the offset
                // without being changed; the pop below must pair with it.
                e.Display.PushModelTransform(movedObject.GetTransform(Offset));
                if (movedObject.PreviewMesh != null)
                {
                    e.Display.DrawMeshWires(movedObject.PreviewMesh, FeedbackColor);
                }
                else if (movedObject.PreviewMeshes != null)
                {
                    foreach (var mesh in movedObject.PreviewMeshes)
                    {
                        if (mesh != null)
                            e.Display.DrawMeshWires(mesh, FeedbackColor);
                    }
                }
                e.Display.PopModelTransform();
            }
        }

        protected override void CalculateBoundingBoxes(CalculateBoundingBoxEventArgs e)
        {
            foreach (var movedObject in MovedObjects)
            {
                if (!movedObject.BaseBoundingBox.IsValid)
                    continue;

                var box = movedObject.BaseBoundingBox;
                // Each box is moved by the same translation as its mesh, so the viewport extents
                // include the shifted preview and it is not clipped.
                box.Transform(movedObject.GetTransform(Offset));
                e.IncludeBoundingBox(box);
            }
        }
    }
}
