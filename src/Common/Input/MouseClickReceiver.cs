/*
 * Turns a press and release of one mouse button into a Clicked event when the release comes within
 * 250 ms and no mouse move happens in between. Any move clears the pressed state, so a drag never
 * counts as a click.
 */
using System;
using Rhino.UI;

namespace LorleLix.Common.Input
{
    internal class MouseClickReceiver : MouseCallback
    {
        private readonly MouseButton _listeningButton;

        private bool _isDown;
        private DateTime _downPressedTime;

        private const int _maxClickDuration = 250; // In milliseconds

        public MouseClickReceiver(MouseButton listeningButton)
        {
            _listeningButton = listeningButton;
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            // HasFlag matches when the pressed buttons include the listening button, even
            // alongside others.
            if (!e.MouseButton.HasFlag(_listeningButton))
                return;

            _isDown = true;
            _downPressedTime = DateTime.Now;
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            if (e.MouseButton.HasFlag(_listeningButton) && _isDown)
            {
                var pressDuration = (DateTime.Now - _downPressedTime).TotalMilliseconds;
                if (pressDuration < _maxClickDuration)
                {
                    _isDown = false;
                    Clicked?.Invoke(this, e);
                    // Cancelling keeps Rhino from also handling this release; releases that are
                    // not clicks pass through.
                    e.Cancel = true;
                }
            }
        }

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            _isDown = false;
        }

        /// <summary>
        /// Raised when the listening mouse button is clicked.
        /// </summary>
        public EventHandler<MouseCallbackEventArgs> Clicked;
    }
}
