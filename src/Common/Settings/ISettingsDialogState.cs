namespace LorleLix.Common.Settings;

/// <summary>
/// The saved state of a settings dialog, whatever its settings type, so that the states of all
/// dialogs can share one store.
/// </summary>
internal interface ISettingsDialogState
{
}
