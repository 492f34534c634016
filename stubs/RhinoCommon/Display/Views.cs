// Stand-in for the CAD host's SDK: the document's views. Four views (Top, Front, Right,
// Perspective) laid out 2 by 2.
using System.Collections;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(string name, Plane constructionPlane)
        {
            Name = name;
            ActiveViewport = new RhinoViewport(constructionPlane);
        }

        internal string Name { get; }

        public RhinoViewport ActiveViewport { get; }

        public RhinoViewport MainViewport => ActiveViewport;
    }

    public class RhinoViewport
    {
        private readonly Plane constructionPlane;

        internal RhinoViewport(Plane constructionPlane)
        {
            this.constructionPlane = constructionPlane;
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
            views = new List<RhinoView>
            {
                new RhinoView("Top", Plane.WorldXY),
                new RhinoView("Front", new Plane(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 0, 1))),
                new RhinoView("Right", new Plane(Point3d.Origin, new Vector3d(0, 1, 0), new Vector3d(0, 0, 1))),
                new RhinoView("Perspective", Plane.WorldXY),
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
