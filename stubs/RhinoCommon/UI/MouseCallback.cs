// Stand-in for the CAD host's SDK: mouse callbacks. The host's part sends them events: a view, a
// button and a viewport point; enabled callbacks receive them in the order they were enabled.
using System.ComponentModel;
using Rhino.Display;

namespace Rhino.UI
{
    [Flags]
    public enum MouseButton
    {
        None = 0,
        Left = 1,
        Right = 2,
    }

    public class MouseCallbackEventArgs : CancelEventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, MouseButton button, System.Drawing.Point viewportPoint)
        {
            View = view;
            MouseButton = button;
            ViewportPoint = viewportPoint;
        }

        public MouseButton MouseButton { get; }

        public RhinoView View { get; }

        public System.Drawing.Point ViewportPoint { get; }
    }

    public abstract class MouseCallback
    {
        private static readonly EnabledList<MouseCallback> enabledCallbacks = new EnabledList<MouseCallback>();

        public bool Enabled
        {
            get => enabledCallbacks.Contains(this);
            set => enabledCallbacks.Set(this, value);
        }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e)
        {
        }

        protected virtual void OnMouseMove(MouseCallbackEventArgs e)
        {
        }

        protected virtual void OnMouseUp(MouseCallbackEventArgs e)
        {
        }

        internal enum Kind
        {
            Down,
            Move,
            Up,
        }

        /// <summary>The host's part: sends one mouse event to every enabled callback; returns whether one cancelled it.</summary>
        internal static bool Send(Kind kind, MouseButton button, RhinoView view, System.Drawing.Point viewportPoint)
        {
            var args = new MouseCallbackEventArgs(view, button, viewportPoint);
            foreach (var callback in enabledCallbacks.Snapshot())
            {
                switch (kind)
                {
                    case Kind.Down:
                        callback.OnMouseDown(args);
                        break;
                    case Kind.Move:
                        callback.OnMouseMove(args);
                        break;
                    default:
                        callback.OnMouseUp(args);
                        break;
                }
            }

            return args.Cancel;
        }
    }
}
