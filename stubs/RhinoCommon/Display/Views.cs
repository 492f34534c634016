// Stand-in for the CAD host's SDK: the document's views. Four views (Top, Front, Right,
// Perspective) laid out 2 by 2.
using System.Collections;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(string name, Plane constructionPlane, System.Drawing.Rectangle screenRectangle)
        {
            Name = name;
            ActiveViewport = new RhinoViewport(constructionPlane, screenRectangle.Size);
            ScreenRectangle = screenRectangle;
        }

        internal string Name { get; }

        public bool Floating { get; internal set; }

        public System.Drawing.Rectangle ScreenRectangle { get; }

        public RhinoViewport ActiveViewport { get; }

        public RhinoViewport MainViewport => ActiveViewport;
    }

    public class RhinoViewport
    {
        private readonly Plane constructionPlane;

        internal RhinoViewport(Plane constructionPlane, System.Drawing.Size size)
        {
            this.constructionPlane = constructionPlane;
            Size = size;
        }

        public System.Drawing.Size Size { get; }

        /// <summary>Model units per pixel: each view shows 80 by 60 units of its construction plane.</summary>
        internal const double UnitsPerPixel = 0.1;

        /// <summary>
        /// The line through the pixel along the construction plane's normal; the plane's origin is
        /// at the centre of the view and its Y axis points up the screen.
        /// </summary>
        public Line ClientToWorld(System.Drawing.Point clientPoint)
        {
            var onPlane = constructionPlane.PointAt((clientPoint.X - Size.Width / 2.0) * UnitsPerPixel, (Size.Height / 2.0 - clientPoint.Y) * UnitsPerPixel);
            return new Line(onPlane + constructionPlane.ZAxis * 1000, onPlane + constructionPlane.ZAxis * -1000);
        }

        public Plane ConstructionPlane() => constructionPlane;
    }
}

namespace Rhino.DocObjects.Tables
{
    using Rhino.Display;

    public sealed class ViewTable : IEnumerable<RhinoView>
    {
        private readonly RhinoDoc doc;
        private readonly List<RhinoView> views;

        internal ViewTable(RhinoDoc doc)
        {
            this.doc = doc;
            // Laid out 2 by 2 in the main window, each view 800 by 600 pixels.
            System.Drawing.Rectangle At(int column, int row) => new System.Drawing.Rectangle(8 + column * 800, 60 + row * 600, 800, 600);
            views = new List<RhinoView>
            {
                new RhinoView("Top", Plane.WorldXY, At(0, 0)),
                new RhinoView("Front", new Plane(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 0, 1)), At(0, 1)),
                new RhinoView("Right", new Plane(Point3d.Origin, new Vector3d(0, 1, 0), new Vector3d(0, 0, 1)), At(1, 1)),
                new RhinoView("Perspective", Plane.WorldXY, At(1, 0)),
            };
        }

        /// <summary>The Perspective view.</summary>
        public RhinoView ActiveView => views[3];

        /// <summary>What the enabled conduits drew at the last redraw.</summary>
        internal DisplayPipeline LastDrawn { get; private set; } = new DisplayPipeline();

        public void Redraw()
        {
            LastDrawn = DisplayConduit.DrawAll(ActiveView.ActiveViewport);
        }

        public IEnumerator<RhinoView> GetEnumerator() => views.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
