// Stand-in for the CAD host's SDK: the document's views. Four views (Top, Front, Right,
// Perspective) laid out 2 by 2.
using System.Collections;

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(string name)
        {
            Name = name;
        }

        internal string Name { get; }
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
            views = new List<RhinoView> { new RhinoView("Top"), new RhinoView("Front"), new RhinoView("Right"), new RhinoView("Perspective") };
        }

        public void Redraw()
        {
        }

        public IEnumerator<RhinoView> GetEnumerator() => views.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
