/*
 * Lets callers close a settings dialog with a chosen Eto DialogResult.
 */
using Eto.Forms;

namespace LorleLix.Common.Settings
{
    public interface ISettingsDialog
    {
        void Close(DialogResult result);
    }
}
