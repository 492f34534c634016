// Stand-in for the Eto platform that the CAD host provides: a headless platform. One
// DispatchProxy class serves every handler interface of Eto.Forms. It keeps property values,
// raises the widget's On<Property>Changed callback after a set that changes a value, raises
// OnShown on Show and ShowModal, OnClosing then OnClosed on Close, and runs Application
// Invoke/AsyncInvoke actions at once. A modeless window's OnShown is raised at the host's next
// idle moment, a modal one's at once. File dialogs read the file name from the command line
// (an empty line cancels); a message box writes its text to the command line and answers Ok.
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Eto.Forms;

namespace Rhino.UI
{
    internal sealed class HeadlessPlatform : Eto.Platform
    {
        private HeadlessPlatform()
        {
            var handlerTypes = typeof(Eto.Forms.Form).Assembly.GetTypes()
                .Where(t => t.IsInterface && t.IsNested && t.Name == "IHandler" && !t.ContainsGenericParameters);
            foreach (var type in handlerTypes)
            {
                Add(type, () => DispatchProxy.Create(type, typeof(HeadlessHandler)));
            }
        }

        public override string ID => "Headless";

        public override bool IsDesktop => true;

        /// <summary>Runs before any plug-in code touches the host.</summary>
        [ModuleInitializer]
        internal static void Start()
        {
            var platform = new HeadlessPlatform();
            Eto.Platform.Initialize(platform);
            _ = new Application(platform);
        }
    }

    internal class HeadlessHandler : DispatchProxy
    {
        // Every clipboard shares one store, so the clipboard keeps its text.
        private static readonly Dictionary<string, object> clipboardValues = new Dictionary<string, object>();
        private readonly Dictionary<string, object> ownValues = new Dictionary<string, object>();
        private Eto.Widget widget;
        private bool isOpen;

        private Dictionary<string, object> values => this is Clipboard.IHandler ? clipboardValues : ownValues;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name;
            if (name == "set_Widget")
            {
                widget = (Eto.Widget)args[0];
                return null;
            }

            if (name == "get_Widget")
            {
                return widget;
            }

            if (name.StartsWith("get_") && args.Length == 0)
            {
                return values.TryGetValue(name.Substring(4), out var value) ? value : DefaultValue(method.ReturnType, name.Substring(4));
            }

            if (name.StartsWith("set_") && args.Length == 1)
            {
                Set(name.Substring(4), args[0]);
                return null;
            }

            switch (name)
            {
                case "Show":
                    // As in the host, a modeless window is shown once Show has returned.
                    isOpen = true;
                    RhinoApp.OnIdle(() =>
                    {
                        if (isOpen)
                        {
                            Raise("OnShown", EventArgs.Empty);
                        }
                    });
                    return null;
                case "ShowModal":
                    isOpen = true;
                    Raise("OnShown", EventArgs.Empty);
                    return null;
                case "Close":
                    // A window that is closing or closed does not close again.
                    if (!isOpen)
                    {
                        return null;
                    }

                    isOpen = false;
                    var closing = new CancelEventArgs();
                    Raise("OnClosing", closing);
                    if (closing.Cancel)
                    {
                        isOpen = true;
                    }
                    else
                    {
                        Raise("OnClosed", EventArgs.Empty);
                    }

                    return null;
                case "Focus":
                    Raise("OnGotFocus", EventArgs.Empty);
                    return null;
                case "Invoke":
                case "AsyncInvoke":
                    ((Action)args[0])();
                    return null;
                case "ShowDialog":
                    return ShowDialog();
            }

            return DefaultValue(method.ReturnType, null);
        }

        private void Set(string property, object value)
        {
            if (property == "Value" && value is double number)
            {
                value = Math.Clamp(number, Get("MinValue", double.MinValue), Get("MaxValue", double.MaxValue));
            }
            else if (property == "Value" && value is int whole)
            {
                value = Math.Clamp(whole, Get("MinValue", int.MinValue), Get("MaxValue", int.MaxValue));
            }

            values.TryGetValue(property, out var old);
            values[property] = value;
            if (!Equals(old, value))
            {
                Raise($"On{property}Changed", EventArgs.Empty);
            }
        }

        private T Get<T>(string property, T fallback) => values.TryGetValue(property, out var value) && value is T typed ? typed : fallback;

        private DialogResult ShowDialog()
        {
            if (this is MessageBox.IHandler)
            {
                // A message box: its text goes to the command line.
                RhinoApp.WriteLine($"[{Get("Caption", string.Empty)}] {Get("Text", string.Empty)}");
                return DialogResult.Ok;
            }

            if (widget is FileDialog)
            {
                RhinoApp.SetCommandPrompt(Get("Title", "File name"));
                var fileName = RhinoApp.ReadLine();
                if (string.IsNullOrEmpty(fileName))
                {
                    return DialogResult.Cancel;
                }

                values["FileName"] = fileName;
                return DialogResult.Ok;
            }

            return DialogResult.Ok;
        }

        private static object DefaultValue(Type type, string property)
        {
            switch (property)
            {
                case "Enabled":
                case "Visible":
                    return true;
                case "SelectedIndex":
                    return -1;
            }

            if (type == typeof(string))
            {
                return string.Empty;
            }

            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }

        /// <summary>Calls the widget's callback of that name, if it has one taking these arguments.</summary>
        private void Raise(string callbackName, EventArgs e)
        {
            var callback = (widget as Eto.ICallbackSource)?.Callback;
            if (callback == null)
            {
                return;
            }

            foreach (var itf in callback.GetType().GetInterfaces())
            {
                var method = itf.GetMethod(callbackName);
                var parameters = method?.GetParameters();
                if (parameters?.Length == 2 && parameters[0].ParameterType.IsInstanceOfType(widget) && parameters[1].ParameterType.IsInstanceOfType(e))
                {
                    method.Invoke(callback, new object[] { widget, e });
                    return;
                }
            }
        }
    }
}
