using LorleLix.Common.Commands;
using LorleLix.Common.Localization;
using LorleLix.Common.Settings;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LorleLix.Subcommands.GemOnSurface;

/// <summary>
/// Places round gems and placeholder circles on one chosen surface, polysurface, mesh or SubD;
/// the interaction itself runs in GemOnSurfaceInteractionSession.
/// </summary>
public class GemOnSurfaceCommand : CommandWithSettings<GemOnSurfaceSettings>
{
    public override string SettingsDialogTitle => "{GemOnSurfaceDialog}";

    public override string EnglishName => "JTGemOnSurface";

    public override Result RunCommand(RhinoDoc doc, SettingsDialog<GemOnSurfaceSettings> settingsDialog)
    {
        var objectGet = new GetObject();
        objectGet.SetCommandPrompt(StringLocalizer.Localize("{SelectSurface}"));
        objectGet.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD;
        objectGet.SubObjectSelect = false;
        objectGet.GroupSelect = false;
        objectGet.EnablePreSelect(true, true);
        // Anything but a picked object ends the command without opening the session; nothing
        // was placed, so Success becomes Cancel.
        if (objectGet.Get() != GetResult.Object || objectGet.ObjectCount == 0)
        {
            var result = objectGet.CommandResult();
            FinishCommand();
            return result == Result.Success ? Result.Cancel : result;
        }

        var objRef = objectGet.Object(0);
        var osnapContext = OsnapConstraintContext.Create(objRef);

        // Clears the selection before the session attaches its deselect handlers, so this call
        // cannot close the dialog.
        doc.Objects.UnselectAll();

        return GemOnSurfaceInteractionSession.Run(this, doc, settingsDialog, objRef, osnapContext, new GemGeometryCreator());
    }

    internal bool IsCommandRunning() => IsRunning;

    internal void CloseDialogFromSession() => CloseDialog();

    internal void FinishFromSession() => FinishCommand();
}
