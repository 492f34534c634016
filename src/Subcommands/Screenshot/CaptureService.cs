/*
 * Builds one bitmap of all docked Rhino views, laid out as they sit on screen. CaptureAllViews
 * collects each non-floating view with its screen rectangle and takes the bounding box of them
 * all. It derives a scale per axis from the configured size, then captures every view at that
 * scale and draws it at its offset inside the box.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using System.Linq;

namespace LorleLix.Subcommands.Screenshot
{
    internal static class CaptureService
    {
        // Captures a single specific view and returns the Raw .NET Bitmap
        private static Bitmap Capture(RhinoView view, double scaleX, double scaleY, CaptureConfig config)
        {
            // The capture size is the viewport size times the scale, so each tile fills its scaled
            // footprint in the combined image; the int cast drops fractions.
            Size size = view.MainViewport.Size;

            ViewCapture capture = new()
            {
                Width = (int)(size.Width * scaleX),
                Height = (int)(size.Height * scaleY),
                DrawGrid = config.DrawGrid,
                DrawGridAxes = config.DrawGridAxes,
                DrawAxes = config.DrawAxes,
                TransparentBackground = config.TransparentBackground
            };

            // Capture directly to Bitmap (No Eto conversion yet)
            return capture.CaptureToBitmap(view);
        }

        // Iterates through the docked views and builds the combined viewport screenshot
        public static Bitmap CaptureAllViews(RhinoDoc doc, CaptureConfig config)
        {
            List<CaptureTile> tiles = new();
            foreach (RhinoView view in doc.Views)
            {
                if (view.Floating)
                {
                    continue;
                }

                tiles.Add(new CaptureTile(view, view.ScreenRectangle));
            }

            // With no docked views a 1×1 bitmap is returned, since a Bitmap can't be created with
            // zero width or height.
            if (tiles.Count == 0)
            {
                return new Bitmap(1, 1);
            }

            // Bounding box of all tiles in screen coordinates; tiles are placed relative to its
            // top-left corner, so where the window sits on the desktop doesn't matter.
            int minX = tiles.Min(b => b.Rectangle.Left);
            int minY = tiles.Min(b => b.Rectangle.Top);
            int maxX = tiles.Max(b => b.Rectangle.Right);
            int maxY = tiles.Max(b => b.Rectangle.Bottom);

            int totalWidth = maxX - minX;
            int totalHeight = maxY - minY;

            // Scale per axis: views spanning 1600×900 with ScaleSize 3200×900 give scaleX 2.0 and
            // scaleY 1.0. An empty ScaleSize keeps 1.0, and the two axes scale independently, so
            // the aspect ratio can change.
            double scaleX = (config.ScaleSize.IsEmpty)
                ? 1.0
                : (double)config.ScaleSize.Width / totalWidth;
            double scaleY = (config.ScaleSize.IsEmpty)
                ? 1.0
                : (double)config.ScaleSize.Height / totalHeight;

            Bitmap result = new((int)(totalWidth * scaleX), (int)(totalHeight * scaleY));

            using (Graphics graphics = Graphics.FromImage(result))
            {
                foreach (CaptureTile entry in tiles)
                {
                    // Tile origin relative to the box, then scaled: a view at screen X 820 with
                    // minX 20 and scaleX 2 is drawn at X 1600.
                    double tileX = (entry.Rectangle.X - minX) * scaleX;
                    double tileY = (entry.Rectangle.Y - minY) * scaleY;

                    using Bitmap rawBitmap = Capture(entry.View, scaleX, scaleY, config);
                    graphics.DrawImage(rawBitmap, new PointF((float)tileX, (float)tileY));
                }
            }
            return result;
        }

        /// <summary>
        /// Pairs a view with the screen rectangle read when the tiles were collected; the layout
        /// uses that rectangle, the capture size uses the viewport.
        /// </summary>
        private readonly struct CaptureTile
        {
            public RhinoView View { get; }
            public Rectangle Rectangle { get; }

            public CaptureTile(RhinoView view, Rectangle rectangle)
            {
                View = view;
                Rectangle = rectangle;
            }
        }
    }
}
