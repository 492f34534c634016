/*
 * Attaches mouse handlers for gem placement. Left presses are cancelled so the default viewport
 * action does not run, and the left release goes to the placement callback. A right release
 * triggers confirmation only while running and when canConfirm allows it.
 */
using System;
using LorleLix.Common.Input;
using Rhino.UI;

namespace LorleLix.Subcommands.GemCreator.Base;

internal static class GemPlacementMouseHandler
{
    public static void Attach(
        MouseEventReceiver mouseEvents,
        Func<bool> isRunning,
        Func<MouseCallbackEventArgs, bool> handleLeftClickPlacement,
        Func<bool> canConfirm,
        Action onConfirm)
    {
        mouseEvents.MouseDown += (_s, e) =>
        {
            if (!isRunning())
                return;
            if (e.MouseButton == MouseButton.Left)
                e.Cancel = true;
        };

        mouseEvents.MouseUp += (_s, e) =>
        {
            // Unlike the other branches, the left release is cancelled and forwarded without
            // checking isRunning, so the callback must check state itself.
            if (e.MouseButton == MouseButton.Left)
            {
                e.Cancel = true;
                handleLeftClickPlacement(e);
                return;
            }

            if (e.MouseButton != MouseButton.Right)
                return;
            if (!isRunning() || !canConfirm())
                return;
            e.Cancel = true;
            onConfirm();
        };
    }
}
