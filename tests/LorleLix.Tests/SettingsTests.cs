/*
 * Tests how BindingManager turns setting attributes into bound controls and how SettingsDialog
 * resets and restores state. The nested classes are fixtures: three carry attribute mistakes the
 * constructor must reject, and Mixed uses one attribute of each kind, with Value enabled by Flag.
 * A change made through a control is expected to reach the bound object and raise an event.
 */
using Eto.Forms;
using LorleLix.Common.Settings;
using LorleLix.Subcommands.GemCreator.Base;
using Xunit;

namespace LorleLix.Tests;

public class SettingsTests
{
    /// <summary>
    /// A bool setting placed on an int property.
    /// </summary>
    public class Mismatched
    {
        [BoolSetting("x")]
        public int Value { get; set; }
    }

    /// <summary>
    /// EnableIf names a property the class does not have.
    /// </summary>
    public class MissingRequirement
    {
        [DoubleSetting("x", EnableIf = "Nope")]
        public double Value { get; set; }
    }

    /// <summary>
    /// EnableIf names a property that exists but is not a bool.
    /// </summary>
    public class NonBoolRequirement
    {
        [DoubleSetting("x", EnableIf = nameof(Count))]
        public double Value { get; set; }

        public int Count { get; set; }
    }

    public class Mixed
    {
        [BoolSetting("flag")]
        public bool Flag { get; set; }

        [DoubleSetting("value", MaxValue = 10, EnableIf = nameof(Flag))]
        public double Value { get; set; }

        [PercentageSetting("share")]
        public double Share { get; set; }

        [SelectSetting("choice", Values = new[] { "A", "B", "C" })]
        public int Choice { get; set; }
    }

    [Fact]
    public void BindingManagerRejectsBadAttributes()
    {
        TestHost.Load();
        // Each mistake must fail in the constructor, before any control is used.
        Assert.Throws<InvalidOperationException>(() => new BindingManager<Mismatched>(new Mismatched()));
        Assert.Throws<InvalidOperationException>(() => new BindingManager<MissingRequirement>(new MissingRequirement()));
        Assert.Throws<InvalidOperationException>(() => new BindingManager<NonBoolRequirement>(new NonBoolRequirement()));
    }

    [Fact]
    public void ControlsWriteTheSettingsAndTheRequirementEnablesItsControl()
    {
        TestHost.Load();
        var manager = new BindingManager<Mixed>(new Mixed { Flag = false, Share = 0.29, Choice = 2 });
        // Controls are keyed by the first attribute argument; InnerControl is the editor the user
        // touches.
        var controls = manager.Bindings.ToDictionary(b => b.FriendlyName, b => b.Control.InnerControl);
        var changes = 0;
        manager.ValueChanged += (_, _) => changes++;

        // The slider works in whole percents, and the select setting holds the chosen index.
        Assert.Equal(0.29, manager.GetValue().Share);
        // Choice 2 selects the third value, "C".
        Assert.Equal(2, ((ComboBox)controls["choice"]).SelectedIndex);
        // Flag starts false, so the control for Value begins disabled.
        Assert.False(controls["value"].Enabled);

        ((CheckBox)controls["flag"]).Checked = true;
        ((ComboBox)controls["choice"]).SelectedIndex = 1;
        ((NumericStepper)controls["value"]).Value = 4.5;

        // Checking Flag enables the control of the setting that names it.
        Assert.True(controls["value"].Enabled);
        Assert.Equal(new object[] { true, 1, 4.5 }, new object[] { manager.GetValue().Flag, manager.GetValue().Choice, manager.GetValue().Value });
        // One ValueChanged for each of the three edits.
        Assert.Equal(3, changes);
    }

    [Fact]
    public void ResetPutsBackTheDefaultAndTheLastStateIsRestoredByTitle()
    {
        TestHost.Load();
        // The title is the key under which the dialog's last state is saved and found again.
        var dialog = new SettingsDialog<GemSettings>("Restore test");
        var changed = new List<double>();
        dialog.SettingsChanged += (_, settings) => changed.Add(settings.Length);
        dialog.Show();
        // Idling lets the modeless dialog finish showing before its controls are used.
        Rhino.RhinoApp.Idle();
        var length = dialog.Children.OfType<NumericStepper>().First();

        length.Value = 7;
        dialog.Children.OfType<Button>().Single(b => b.Text == "Reset").PerformClick();
        Assert.Equal(1.0, dialog.Settings.Length);
        // The edit to 7 raised SettingsChanged before Reset put back the default of 1.
        Assert.Contains(7.0, changed);

        length.Value = 3;
        dialog.Close(DialogResult.Ok);
        // Closing with OK saves the length 3, which a new dialog of the same title picks up.
        var reopened = new SettingsDialog<GemSettings>("Restore test");

        Assert.True(reopened.HasRestoredState);
        Assert.Equal(3, reopened.Settings.Length);
        Assert.Equal(DialogResult.Ok, dialog.DialogResult);
    }
}
