// Stand-in for the CAD host's SDK: getters that read their answers from the command line.
// GetObject reads object ids or 1-based positions in the document's object list, separated by
// spaces, checked against the geometry filter; an empty line is Nothing; Escape or the end of
// input is Cancel.
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public static class RhinoGet
    {
        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            var result = GetMultipleObjects(prompt, acceptNothing, filter, out var picked, 1);
            rhObject = picked?.FirstOrDefault();
            return result;
        }

        public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects) =>
            GetMultipleObjects(prompt, acceptNothing, filter, out rhObjects, 0);

        private static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects, int maximum)
        {
            var get = new Custom.GetObject { GeometryFilter = filter };
            get.SetCommandPrompt(prompt);
            get.AcceptNothing(acceptNothing);
            var result = get.GetMultiple(1, maximum);
            rhObjects = result == GetResult.Object ? get.Objects() : null;
            return get.CommandResult();
        }
    }

    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Point = 8,
        Object = 12,
        ExitRhino = 268435455,
    }
}

namespace Rhino.Input.Custom
{
    public class GetBaseClass : IDisposable
    {
        private string prompt = string.Empty;
        private bool acceptNothing;

        internal GetBaseClass()
        {
        }

        internal GetResult Outcome { get; set; } = GetResult.NoResult;

        internal Point3d PickedPoint { get; set; } = Point3d.Unset;

        public Point3d Point() => PickedPoint;

        /// <summary>
        /// Always the active view in this stub; in the host it is the view in which the point or
        /// object was picked.
        /// </summary>
        public RhinoView View() => RhinoDoc.ActiveDoc.Views.ActiveView;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;

        public void AcceptNothing(bool enable) => acceptNothing = enable;

        public Result CommandResult() => Outcome switch
        {
            GetResult.Cancel => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            GetResult.NoResult => Result.Failure,
            _ => Result.Success,
        };

        /// <summary>
        /// Prompts until an answer is taken: Escape or the end of input is Cancel, an empty line is
        /// Nothing when that is accepted (else Cancel), and any other line is handed to the parser,
        /// which returns null to ask again.
        /// </summary>
        internal GetResult ReadAnswer(Func<string, GetResult?> parse)
        {
            while (true)
            {
                RhinoApp.SetCommandPrompt(prompt);
                var line = RhinoApp.ReadLine();
                var result = line == null ? GetResult.Cancel
                    : line.Length == 0 ? (acceptNothing ? GetResult.Nothing : GetResult.Cancel)
                    : parse(line);
                if (result != null)
                {
                    return Outcome = result.Value;
                }
            }
        }

        /// <summary>
        /// Does nothing in this stub, whereas the host's getter frees its native object here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class GetObject : GetBaseClass
    {
        private readonly List<ObjRef> picked = new List<ObjRef>();
        private bool preSelect;

        /// <summary>
        /// These three are stored but never read in this stub; in the host they change what a pick
        /// selects, such as a whole group, a part of an object, or clearing the selection first.
        /// </summary>
        public bool GroupSelect { get; set; }
        public bool SubObjectSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; }
        public ObjectType GeometryFilter { internal get; set; } = ObjectType.AnyObject;

        /// <summary>
        /// The second argument is ignored in this stub, and pre-selected objects that fail the
        /// filter are always left out; in the host that argument chooses how such objects are
        /// treated.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => preSelect = enable;

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            picked.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (preSelect)
            {
                var selected = doc.Objects.Live.Where(o => o.IsSelected && !o.IsHidden && o.Passes(GeometryFilter)).ToList();
                if (selected.Count >= Math.Max(1, minimumNumber))
                {
                    picked.AddRange(selected.Select(o => new ObjRef(o)));
                    return Outcome = GetResult.Object;
                }
            }

            return ReadAnswer(line =>
            {
                var objects = Resolve(doc, line);
                if (objects == null || objects.Count < Math.Max(1, minimumNumber) || (maximumNumber > 0 && objects.Count > maximumNumber))
                {
                    return null;
                }

                foreach (var obj in objects)
                {
                    obj.IsSelected = true;
                    picked.Add(new ObjRef(obj));
                }

                return GetResult.Object;
            });
        }

        public ObjRef[] Objects() => picked.ToArray();

        public ObjRef Object(int index) => picked[index];

        public int ObjectCount => picked.Count;

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>The objects named by ids or 1-based positions, or null when one is unknown or filtered out.</summary>
        internal List<RhinoObject> Resolve(RhinoDoc doc, string line)
        {
            var live = doc.Objects.Live;
            var result = new List<RhinoObject>();
            foreach (var token in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                RhinoObject obj = null;
                if (Guid.TryParse(token, out var id))
                {
                    obj = doc.Objects.FindId(id);
                }
                else if (int.TryParse(token, out var position) && position >= 1 && position <= live.Count)
                {
                    obj = live[position - 1];
                }

                if (obj == null || obj.IsHidden || !obj.Passes(GeometryFilter))
                {
                    RhinoApp.WriteLine($"Not an object that can be picked here: {token}");
                    return null;
                }

                if (!result.Contains(obj))
                {
                    result.Add(obj);
                }
            }

            return result;
        }
    }
}
