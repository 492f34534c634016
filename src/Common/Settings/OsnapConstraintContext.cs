/*
 * Constrains a GetPoint to the object the user picked. Create records the object's type and, for a
 * SubD, converts it once to a brep that the context keeps until disposal. ApplyTo picks the
 * constraint by that recorded type, and it skips the constraint when the geometry cannot be
 * obtained. Dispose releases the SubD brep, so after disposal ApplyTo on a SubD constrains
 * nothing. Types other than surface, brep, mesh and SubD fall back to the object's brep form.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LorleLix.Common.Settings;

public sealed class OsnapConstraintContext : IDisposable
{
    public ObjectType SelectedObjectType { get; }

    private Brep subdConstraintBrep;

    private OsnapConstraintContext(ObjectType selectedObjectType, Brep subdConstraintBrep)
    {
        SelectedObjectType = selectedObjectType;
        this.subdConstraintBrep = subdConstraintBrep;
    }

    /// <summary>
    /// Takes the picked object's type; a SubD gets its brep form, which the context then owns.
    /// </summary>
    public static OsnapConstraintContext Create(ObjRef objRef)
    {
        var selectedObjectType = objRef.Object().ObjectType;
        var subdConstraintBrep = selectedObjectType == ObjectType.SubD ? objRef.SubD()?.ToBrep() : null;
        return new OsnapConstraintContext(selectedObjectType, subdConstraintBrep);
    }

    public void ApplyTo(GetPoint picker, ObjRef objRef)
    {
        switch (SelectedObjectType)
        {
            case ObjectType.Surface:
                var surface = objRef.Surface();
                if (surface != null)
                {
                    // The false argument keeps picked points on the object instead of allowing
                    // off-object picks.
                    picker.Constrain(surface, false);
                }
                break;
            case ObjectType.Brep:
                var brep = objRef.Brep();
                if (brep != null)
                {
                    picker.Constrain(brep, -1, -1, false);
                }
                break;
            case ObjectType.Mesh:
                var mesh = objRef.Mesh();
                if (mesh != null)
                {
                    picker.Constrain(mesh, false);
                }
                break;
            case ObjectType.SubD:
                // Uses the brep made once in Create, so repeated ApplyTo calls do not convert the
                // SubD again.
                if (subdConstraintBrep != null)
                {
                    picker.Constrain(subdConstraintBrep, -1, -1, false);
                }
                break;
            default:
                var fallbackBrep = objRef.Brep();
                if (fallbackBrep != null)
                {
                    picker.Constrain(fallbackBrep, -1, -1, false);
                }
                break;
        }
    }

    public void Dispose()
    {
        subdConstraintBrep?.Dispose();
        // Clearing the field makes a second Dispose do nothing.
        subdConstraintBrep = null;
    }
}
