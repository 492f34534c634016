/*
 * Attributes that mark settings properties and build an Eto control for each, wrapped in a
 * BindableControl whose delegates convert between the widget and the boxed property value. Each
 * subclass declares the one property type it accepts, which BindingManager enforces, and forwards
 * its widget's change event to FireValueChanged. Name becomes the row label, and EnableIf names a
 * bool property that enables the control. Booleans use a checkbox and integers a stepper. Doubles
 * use a stepper or a whole-percent slider, and choices a read-only combo box that stores the
 * selected index.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace LorleLix.Common.Settings;

[AttributeUsage(AttributeTargets.Property)]
public abstract class SettingsAttributeBase : Attribute
{
    public abstract BindableControl CreateControl();
    public abstract Type GetSupportedType();

    public string Name { get; }
    public string EnableIf { get; set; }

    public SettingsAttributeBase(string name)
    {
        Name = name;
    }
}

public class BoolSettingAttribute : SettingsAttributeBase
{
    public BoolSettingAttribute(string name) : base(name)
    {
    }

    public override BindableControl CreateControl()
    {
        var widget = new CheckBox();
        // An indeterminate checkbox, with Checked null, reads as false.
        var control = new BindableControl(widget, () => widget.Checked ?? false, (val) =>
        {
            // Only a boxed true checks the box; false, null or any non-bool value leaves it
            // unchecked.
            widget.Checked = true.Equals(val);
        });

        widget.CheckedChanged += (sender, e) =>
        {
            control.FireValueChanged();
        };

        return control;
    }

    public override Type GetSupportedType()
    {
        return typeof(bool);
    }
}

public class IntSettingAttribute : SettingsAttributeBase
{
    public int MinValue { get; set; } = 0;
    /// <summary>
    /// MaxValue has no initializer, so an attribute that omits it gets a range of 0 to 0.
    /// </summary>
    public int MaxValue { get; set; }

    public IntSettingAttribute(string name) : base(name)
    {
    }

    public override BindableControl CreateControl()
    {
        var stepper = new NumericStepper()
        {
            DecimalPlaces = 0,
            MinValue = MinValue,
            MaxValue = MaxValue
        };

        // The stepper holds a double, and the cast truncates it toward zero.
        var control = new BindableControl(stepper, () => (int)stepper.Value, (val) =>
        {
            // Unboxing needs a boxed int exactly; any other boxed type throws.
            stepper.Value = (int)val;
        });

        stepper.ValueChanged += (sender, e) =>
        {
            control.FireValueChanged();
        };

        return control;
    }

    public override Type GetSupportedType()
    {
        return typeof(int);
    }
}

public class DoubleSettingAttribute : SettingsAttributeBase
{
    public double MinValue { get; set; } = 0;
    public double MaxValue { get; set; }
    public int Precision { get; set; }

    /// <summary>
    /// Create a DoubleSettingAttribute with the given name.
    /// </summary>
    /// <param name="name">The name of the setting. This will be localized!</param>
    public DoubleSettingAttribute(string name) : base(name) { }

    public override BindableControl CreateControl()
    {
        // The increment is one unit in the last shown decimal: Precision 2 gives 0.01, and
        // Precision 0 or below gives 1.
        double increment = Precision <= 0 ? 1.0 : Math.Pow(10, -Precision);

        var stepper = new NumericStepper()
        {
            DecimalPlaces = Precision,
            MinValue = MinValue,
            MaxValue = MaxValue,
            Increment = increment
        };

        stepper.MouseWheel += (sender, e) =>
        {
            // Shift steps by 0.1 and Control steps by 0.05, but never by less than the increment,
            // so the rounding to Precision afterwards cannot take the step away.
            double stepSize = Math.Max(increment, (e.Modifiers & Keys.Shift) != 0 ? 0.1
                : (e.Modifiers & Keys.Control) != 0 ? 0.05
                : increment);

            double direction = e.Delta.Height > 0 ? 1.0 : -1.0;
            // Example: Precision 3 with Control held, 1.000 scrolled up takes step max(0.001,
            // 0.05) = 0.05, giving 1.050.
            double newValue = stepper.Value + stepSize * direction;

            // The new value is clamped to the attribute's own range before rounding.
            if (newValue < MinValue) newValue = MinValue;
            if (newValue > MaxValue) newValue = MaxValue;

            stepper.Value = Math.Round(newValue, Precision);
            // Marking the wheel event handled stops the stepper's own wheel stepping, so one notch
            // moves the value once.
            e.Handled = true;
        };

        var control = new BindableControl(stepper, () => stepper.Value, (val) =>
        {
            // Unboxing needs a boxed double, so an int passed here throws.
            stepper.Value = (double)val;
        });

        stepper.ValueChanged += (sender, e) =>
        {
            control.FireValueChanged();
        };

        return control;
    }

    public override Type GetSupportedType()
    {
        return typeof(double);
    }
}

public class PercentageSettingAttribute : SettingsAttributeBase
{
    public double MinValue { get; set; } = 0;
    public double MaxValue { get; set; } = 1;

    /// <summary>
    /// Create a PercentageSettingAttribute with the given name.
    /// </summary>
    /// <param name="name">The name of the setting. This will be localized!</param>
    public PercentageSettingAttribute(string name) : base(name) { }

    public override BindableControl CreateControl()
    {
        // The bounds are checked when the control is built, not when the attribute is declared.
        if (MinValue < 0 || MinValue > 1)
        {
            throw new ArgumentException("MinValue must be between 0 and 1");
        }

        if (MaxValue < 0 || MaxValue > 1)
        {
            throw new ArgumentException("MaxValue must be between 0 and 1");
        }

        // The slider works in whole percents: a value of 0.254 becomes 25 and reads back as 0.25.
        var slider = new Slider()
        {
            MinValue = (int)Math.Round(MinValue * 100.0),
            MaxValue = (int)Math.Round(MaxValue * 100.0),
            TickFrequency = 10
        };

        // The slider's whole percent is read back as a fraction, so 25 becomes 0.25.
        var control = new BindableControl(slider, () => slider.Value / 100.0, (val) =>
        {
            slider.Value = (int)Math.Round((double)val * 100.0);
        });

        slider.ValueChanged += (sender, e) =>
        {
            control.FireValueChanged();
        };

        return control;
    }

    public override Type GetSupportedType()
    {
        return typeof(double);
    }
}

public class SelectSettingAttribute : SettingsAttributeBase
{
    /// <summary>
    /// Each entry is passed through Localize, so "{Key}" tokens become resource text and plain text
    /// is shown unchanged.
    /// </summary>
    public string[] Values { get; set; } = null;

    /// <summary>
    /// Create a SelectSettingAttribute with the given name.
    /// </summary>
    /// <param name="name">The name of the setting. This will be localized!</param>
    public SelectSettingAttribute(string name) : base(name) { }

    public override BindableControl CreateControl()
    {
        if (Values == null || Values.Length == 0)
        {
            throw new ArgumentException("Values must not be empty");
        }

        var combobox = new ComboBox()
        {
            ReadOnly = true,
        };

        combobox.Items.AddRange(Values.Select(value => new ListItem() { Text = Common.Localization.StringLocalizer.Localize(value) }));

        // The int property receives the selected index, not the text; with nothing selected, Eto
        // reports -1.
        var control = new BindableControl(combobox, () => combobox.SelectedIndex, (val) =>
        {
            combobox.SelectedIndex = (int)val;
        });

        combobox.SelectedIndexChanged += (sender, e) =>
        {
            control.FireValueChanged();
        };

        return control;
    }

    public override Type GetSupportedType()
    {
        return typeof(int);
    }
}
