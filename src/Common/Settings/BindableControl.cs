/*
 * Wraps an Eto control with delegates that read and write its value as a boxed object. The code
 * that builds the wrapper raises ValueChanged through FireValueChanged whenever the widget
 * changes.
 */
using System;
using Eto.Forms;

namespace LorleLix.Common.Settings;

public class BindableControl
{
    public Control InnerControl { get; }
    public Func<object> ValueGetter { get; }
    public Action<object> ValueSetter { get; }

    public event EventHandler ValueChanged;

    public BindableControl(Control innerControl, Func<object> valueGetter, Action<object> valueSetter)
    {
        InnerControl = innerControl;
        ValueGetter = valueGetter;
        ValueSetter = valueSetter;
    }

    public void FireValueChanged()
    {
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }
}
