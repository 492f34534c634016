using System;
using Rhino.UI;

namespace LorleLix.Common.Input
{
    /// <summary>
    /// Forwards the raw mouse callbacks as events, with no filtering, so subscribers see every
    /// move, down and up.
    /// </summary>
    internal class MouseEventReceiver : MouseCallback
    {
        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            // Handlers run inside the view's callback, so slow work here delays view input.
            MouseMove?.Invoke(this, e);
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            MouseDown?.Invoke(this, e);
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            MouseUp?.Invoke(this, e);
        }

        /// <summary>
        /// Raised when a mouse move event occurs in a registered mouse callback-enabled view.
        /// </summary>
        public EventHandler<MouseCallbackEventArgs> MouseMove;
        /// <summary>
        /// Raised when a mouse down event occurs in a registered mouse callback-enabled view.
        /// </summary>
        public EventHandler<MouseCallbackEventArgs> MouseDown;
        /// <summary>
        /// Raised when a mouse up event occurs in a registered mouse callback-enabled view.
        /// </summary>
        public EventHandler<MouseCallbackEventArgs> MouseUp;
    }
}
