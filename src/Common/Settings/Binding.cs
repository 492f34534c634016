/*
 * Pairs one settings property with its control and display name, plus an optional bool property
 * that enables the control; Requirement is null when there is none.
 */
using Eto.Forms;

namespace LorleLix.Common.Settings;

public class Binding
{
    public string FriendlyName { get; }
    public BindableControl Control { get; }
    public PropertyReference Property { get; }
    public PropertyReference Requirement { get; }

    public Binding(string friendlyName, BindableControl control, PropertyReference property, PropertyReference requirement)
    {
        FriendlyName = friendlyName;
        Control = control;
        Property = property;
        Requirement = requirement;
    }
}
