/*
 * In-memory stores for dialog state that live as long as the process. Settings dialogs save and
 * fetch one state keyed by their title, so two dialogs with the same title share one slot.
 * EnableLocationMemory keys positions by a given id or the window's full type name. It restores
 * the last saved position, then records each move and the final position on close.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace LorleLix.Common.Settings;

internal static class SettingsDialogStateManager
{
    private static readonly IDictionary<string, ISettingsDialogState> dialogStates =
        new Dictionary<string, ISettingsDialogState>();

    private static readonly IDictionary<string, Point> dialogLocations = new Dictionary<string, Point>();

    public static void SaveState<T>(this SettingsDialog<T> dialog, SettingsDialogState<T> state)
        where T : class, new()
    {
        if (state == null)
        {
            return;
        }
        var dialogId = GetUniqueDialogId(dialog);
        // Replaces any earlier state saved under the same title.
        dialogStates[dialogId] = state;
    }

    public static SettingsDialogState<T> GetSavedState<T>(this SettingsDialog<T> dialog)
        where T : class, new()
    {
        var dialogId = GetUniqueDialogId(dialog);
        if (!dialogStates.ContainsKey(dialogId))
        {
            return null;
        }

        // The as cast yields null when the stored state was saved by a dialog of another T with
        // the same title.
        return dialogStates[dialogId] as SettingsDialogState<T>;
    }

    // The window will remember its last location while Rhino is open.
    public static void EnableLocationMemory(this Window window, string dialogId = null)
    {
        if (window is null) return;
        // Without an id, all windows of one class share a single remembered position.
        var id = dialogId ?? GetUniqueDialogId(window);

        // Restore the last saved location
        if (dialogLocations.ContainsKey(id))
        {
            window.Location = dialogLocations[id];
        }

        EventHandler<EventArgs> onLocationChanged = (object sender, EventArgs e) =>
        {
            dialogLocations[id] = window.Location;
        };

        window.LocationChanged += onLocationChanged;

        window.Closed += (object sender, EventArgs e) =>
        {
            dialogLocations[id] = window.Location;
            // The move handler is removed on close so the closed window stops writing; the final
            // position is stored first.
            window.LocationChanged -= onLocationChanged;
        };
    }

    private static string GetUniqueDialogId<T>(SettingsDialog<T> dialog) where T : class, new()
    {
        return dialog.Title;
    }

    private static string GetUniqueDialogId(Window window)
    {
        return window.GetType().FullName;
    }
}
