/*
 * Asks for a base surface, brep, mesh or SubD, then for the objects to move, and starts an
 * interactive session that moves those objects along the base's normals. Each object gets a
 * MovedObject whose base point is the point on the base closest to its bounding-box centre.
 * RunCommand returns Success right away. The session keeps running through mouse and dialog events
 * and calls back when it ends, which clears the session field and calls FinishCommand.
 */
using LorleLix.Common.Analysis;
using LorleLix.Common.Commands;
using LorleLix.Common.Localization;
using LorleLix.Common.Settings;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Geometry;
using System.Linq;

namespace LorleLix.Subcommands.NormalMove
{
    public class NormalMoveCommand : CommandWithSettings<NormalMoveSettings>
    {
        /// <summary>
        /// Holds the running session so it stays referenced after RunCommand returns; the finish
        /// callback sets it back to null.
        /// </summary>
        private NormalMoveInteractionSession? session;

        public override string EnglishName => "JTNormalMove";

        public override string SettingsDialogTitle => "{NormalMoveDialogTitle}";

        public override Result RunCommand(RhinoDoc doc, SettingsDialog<NormalMoveSettings> settingsDialog)
        {
            var pickBaseSurfaceResult = RhinoGet.GetOneObject(
                StringLocalizer.Localize("{SelectSurface}"),
                false,
                ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD,
                out ObjRef surfaceRef);

            if (pickBaseSurfaceResult != Result.Success)
            {
                FinishCommand();
                return pickBaseSurfaceResult;
            }

            doc.Objects.UnselectAll();

            var pickMovedObjectsResult = RhinoGet.GetMultipleObjects(
                StringLocalizer.Localize("{SelectObject}"),
                false,
                ObjectType.AnyObject,
                out ObjRef[] objRefs);

            if (pickMovedObjectsResult != Result.Success || objRefs is null || objRefs.Length == 0)
            {
                FinishCommand();
                // A successful pick that still yields no objects is reported as Cancel.
                return pickMovedObjectsResult == Result.Success ? Result.Cancel : pickMovedObjectsResult;
            }

            doc.Objects.UnselectAll();
            // The same provider is handed to the session so that base points and normals can be
            // recomputed after each move.
            IPointProvider pointProvider = PointProviders.CreateProvider(surfaceRef);
            var movedObjects = objRefs.Select(obj =>
            {
                var boundingBoxCenter = obj.Geometry().GetBoundingBox(true).Center;
                var basePoint = pointProvider.ClosestPoint(boundingBoxCenter);
                var normal = pointProvider.NormalAt(basePoint);

                return new MovedObject(obj, basePoint, normal);
            }).ToList();

            session = new NormalMoveInteractionSession(doc, settingsDialog, movedObjects, pointProvider, () =>
            {
                session = null;
                FinishCommand();
            });
            session.Start();

            return Result.Success;
        }
    }
}
