/*
 * Screenshot options: grid and axis overlays, background transparency, and a target pixel size
 * that, when empty, leaves views unscaled.
 */
namespace LorleLix.Subcommands.Screenshot
{
    public struct CaptureConfig
    {
        public bool DrawGrid { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool DrawAxes { get; set; }
        public bool TransparentBackground { get; set; }

        public Eto.Drawing.Size ScaleSize { get; set; }
    }
}
