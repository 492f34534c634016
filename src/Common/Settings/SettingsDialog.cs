/*
 * Generic settings window whose rows come from the attributes on T through a BindingManager, with
 * OK, Reset and Cancel buttons. Control edits flow into the manager's instance, and each change is
 * raised again as SettingsChanged with that same instance, which Settings also exposes. While the
 * window is shown, Rhino's Escape key closes it with Cancel. Closing saves its location and
 * current values under its title, and the next dialog with that title restores them in its
 * constructor. DialogResult stays Cancel unless OK closes the window.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using LorleLix.Common.Localization;

namespace LorleLix.Common.Settings;

public class SettingsDialog<T> : Form, ISettingsDialog
    where T : class, new()
{
    protected StackLayout RootLayout { get; private set; }
    protected StackLayout ButtonsLayout { get; private set; }
    protected Button OkButton { get; private set; }
    protected Button CancelButton { get; private set; }
    protected Button ResetButton { get; private set; }
    public DialogResult DialogResult { get; private set; }
    public bool HasRestoredState { get; private set; } = false;

    public event EventHandler<T> SettingsChanged;
    public T Settings => bindingManager.GetValue();

    private readonly BindingManager<T> bindingManager;
    private T defaultValue;
    private DialogState dialogState;

    public SettingsDialog(string title)
    {
        Title = StringLocalizer.Localize(title);

        Padding = new Padding(5);
        Resizable = false;
        Minimizable = false;
        Maximizable = false;

        DialogResult = DialogResult.Cancel;

        Shown += SettingsDialog_Shown;

        // A fresh T serves both as the initial values and as what Reset applies; SetDefaultValue
        // changes only what Reset applies, not the current values.
        defaultValue = new T();

        OkButton = new Button() { Text = StringLocalizer.Localize("{Ok}") };
        OkButton.Click += (sender, e) =>
        {
            Close(DialogResult.Ok);
        };

        CancelButton = new Button() { Text = StringLocalizer.Localize("{Cancel}") };
        CancelButton.Click += (sender, e) =>
        {
            Close(DialogResult.Cancel);
        };

        ResetButton = new Button() { Text = StringLocalizer.Localize("{Reset}") };
        ResetButton.Click += (sender, e) =>
        {
            // Reset copies defaultValue's properties into the live settings and controls, leaving
            // defaultValue itself unchanged.
            bindingManager?.SetValue(defaultValue);
        };

        RootLayout = new StackLayout()
        {
            Orientation = Orientation.Vertical,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };

        // The manager copies defaultValue into its own instance, so later edits do not change
        // defaultValue.
        bindingManager = new BindingManager<T>(defaultValue);

        // Subscribing after construction means the manager's initial SetValue raises no
        // SettingsChanged.
        bindingManager.ValueChanged += (sender, e) =>
        {
            SettingsChanged?.Invoke(this, bindingManager.GetValue());
        };

        var tableLayout = new TableLayout()
        {
            Padding = new Padding(5),
            Spacing = new Size(5, 5)
        };
        foreach (var binding in bindingManager.Bindings)
        {
            var label = new Label() { Text = Common.Localization.StringLocalizer.Localize(binding.FriendlyName) };
            var value = binding.Control.InnerControl;
            // Each row holds the localized label and the control, and the control's cell is set to
            // scale with the width.
            tableLayout.Rows.Add(new TableRow(label, new TableCell(value, true)));
        }

        RootLayout.Items.Add(tableLayout);

        ButtonsLayout = new StackLayout()
        {
            Orientation = Orientation.Horizontal,
            Items = { OkButton, ResetButton, CancelButton },
            Spacing = 5
        };

        RootLayout.Items.Add(ButtonsLayout);

        Content = RootLayout;

        // Restores after the rows exist, so saved values reach the controls; subscribers attached
        // later first hear of them when Shown fires.
        TryRestoreState();
    }

    private void SettingsDialog_Shown(object sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        // Shown raises SettingsChanged once, so listeners get the starting values, including any
        // restored ones.
        SettingsChanged?.Invoke(this, bindingManager.GetValue());
        RhinoApp.EscapeKeyPressed += RhinoApp_EscapeKeyPressed;
        // The Open state gates both the Escape handler and the work in OnClosing.
        dialogState = DialogState.Open;
    }

    public void Close(DialogResult result)
    {
        DialogResult = result;
        Close();
    }

    private void RhinoApp_EscapeKeyPressed(object sender, EventArgs e)
    {
        // Escape is ignored once the window is disposed or no longer open.
        if (IsDisposed || dialogState != DialogState.Open)
        {
            return;
        }

        Close(DialogResult.Cancel);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);

        // Only an open dialog saves and unsubscribes, so a repeated close finds the Closing state
        // and skips this.
        if (dialogState != DialogState.Open)
        {
            return;
        }

        dialogState = DialogState.Closing;

        RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;

        SaveCurrentState();
    }

    private void SaveCurrentState()
    {
        // The state holds the live settings object itself; a later dialog copies values out of it
        // instead of sharing it.
        var state = new SettingsDialogState<T>(Location, bindingManager.GetValue());
        this.SaveState(state);
    }

    private void TryRestoreState()
    {
        var savedState = this.GetSavedState();

        if (savedState != null)
        {
            bindingManager.SetValue(savedState.Value);
            Location = savedState.Position;
            HasRestoredState = true;
        }
    }

    public void SetSettings(T value)
    {
        // Copies the given values into the live settings and controls and raises SettingsChanged.
        bindingManager.SetValue(value);
    }

    public void SetDefaultValue(T value)
    {
        defaultValue = value;
    }
}

internal class SettingsDialogState<T> : ISettingsDialogState
    where T : class, new()
{
    public Point Position { get; }
    public T Value { get; }

    public SettingsDialogState(Point position, T value)
    {
        Position = position;
        Value = value;
    }
}
