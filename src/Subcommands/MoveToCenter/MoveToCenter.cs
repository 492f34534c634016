using System;
using System.Linq;
using LorleLix.Common.Commands;
using LorleLix.Common.Localization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;

namespace LorleLix.Subcommands.MoveToCenter
{
    public class MoveToCenter : Command
    {
        public MoveToCenter()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static MoveToCenter? Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "JTMoveToCenter";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!CommandLicenseHelper.TryEnsureLicensed())
                return Result.Cancel;

            var getObject = new GetObject();
            getObject.SetCommandPrompt(StringLocalizer.Localize("{MoveToCenterSelectObjects}"));
            getObject.GroupSelect = true;
            getObject.SubObjectSelect = false;
            getObject.EnablePreSelect(true, true);
            getObject.DeselectAllBeforePostSelect = false;

            // At least one object with no upper limit. Preselected objects are accepted.
            var get = getObject.GetMultiple(1, 0);
            if (get != GetResult.Object)
            {
                RhinoApp.WriteLine(StringLocalizer.Localize("{MoveToCenterNoObjectSelected}"));
                return Result.Cancel;
            }

            var objectRefs = getObject.Objects().ToArray();

            // Calculate bounding box
            bool isBoxInitialized = false;
            // The flag is tracked separately, so the first valid box replaces the starting value
            // instead of being unioned with it.
            var totalBoundingBox = BoundingBox.Empty;

            foreach (var objRef in objectRefs)
            {
                var geometry = objRef.Geometry();
                if (geometry == null)
                    continue;

                var bbox = geometry.GetBoundingBox(true);
                // Objects with an invalid box are left out of the centre but are still moved
                // below.
                if (!bbox.IsValid)
                    continue;

                if (!isBoxInitialized)
                {
                    totalBoundingBox = bbox;
                    isBoxInitialized = true;
                }
                else
                {
                    totalBoundingBox.Union(bbox);
                }
            }

            // Every selected object lacked geometry or a valid box.
            if (!isBoxInitialized)
            {
                RhinoApp.WriteLine(StringLocalizer.Localize("{MoveToCenterNoObjectSelected}"));
                return Result.Cancel;
            }

            // Calculate center point
            var center = totalBoundingBox.Center;

            // Create transformation to move bounding box center to origin
            var transform = Transform.Translation(-center.X, -center.Y, -center.Z);

            // Record the start of the undo record
            var undoSerialNumber = doc.BeginUndoRecord("Move to center");

            // Move all objects
            foreach (var objRef in objectRefs)
            {
                var rhinoObject = objRef.Object();
                if (rhinoObject == null || !rhinoObject.IsValid)
                    continue;

                // Transforming with replacement puts every move in the single undo record.
                doc.Objects.Transform(rhinoObject, transform, true);
            }

            // Record the end of the undo record
            doc.EndUndoRecord(undoSerialNumber);
            
            // Redraw all views
            doc.Views.Redraw();

            RhinoApp.WriteLine(StringLocalizer.Localize("{MoveToCenterCompleted}"));

            return Result.Success;
        }
    }
}
