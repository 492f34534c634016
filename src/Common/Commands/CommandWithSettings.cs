using Eto.Forms;
using LorleLix.Common.Settings;

namespace LorleLix.Common.Commands
{
    /// <summary>
    /// Adds a generic settings dialog for the settings type T. T needs a public parameterless
    /// constructor so default settings can be created.
    /// </summary>
    public abstract class CommandWithSettings<T> : CommandWithSettingsDialog<SettingsDialog<T>>
        where T : class, new()
    {
        /// <summary>
        /// Get the title of the dialog.
        /// </summary>
        public abstract string SettingsDialogTitle { get; }

        /// <summary>
        /// Create a settings dialog with the specified owner.
        /// </summary>
        public override SettingsDialog<T> CreateDialog(Window owner)
        {
            // Setting Owner keeps the dialog tied to the calling window.
            return new SettingsDialog<T>(SettingsDialogTitle) { Owner = owner };
        }
    }
}
