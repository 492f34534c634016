/*
 * Names the stages of a settings dialog: initialised, open and closing.
 */
namespace LorleLix.Common.Settings
{
    enum DialogState
    {
        Init,
        Open,
        Closing
    }
}
