// Stand-in for the CAD host's SDK: view captures. It is no renderer: a capture is a bitmap of the
// asked size, transparent or filled with the viewport's plain background colour.
using System.Drawing;

namespace Rhino.Display
{
    public class ViewCapture
    {
        private static readonly Color Background = Color.FromArgb(190, 190, 190);

        public int Width { internal get; set; }
        public int Height { internal get; set; }
        public bool DrawGrid { internal get; set; }
        public bool DrawGridAxes { internal get; set; }
        public bool DrawAxes { internal get; set; }
        public bool TransparentBackground { internal get; set; }

        public Bitmap CaptureToBitmap(RhinoView sourceView)
        {
            var bitmap = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(TransparentBackground ? Color.Transparent : Background);
            return bitmap;
        }
    }
}

namespace Rhino.UI
{
    public static class EtoExtensions
    {
        /// <summary>An Eto bitmap of the same size for the headless platform.</summary>
        public static Eto.Drawing.Bitmap ToEto(this System.Drawing.Bitmap bitmap) =>
            new Eto.Drawing.Bitmap(bitmap.Width, bitmap.Height, Eto.Drawing.PixelFormat.Format32bppRgba);
    }
}
