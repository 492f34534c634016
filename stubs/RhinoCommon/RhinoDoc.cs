// Stand-in for the CAD host's SDK: the document with its object table and views.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        private static RhinoDoc activeDoc;
        private static uint lastSerialNumber;
        private uint lastUndoRecord;
        private uint openUndoRecord;

        private RhinoDoc()
        {
            RuntimeSerialNumber = ++lastSerialNumber;
            Objects = new ObjectTable(this);
            Views = new ViewTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
        }

        public static RhinoDoc ActiveDoc => activeDoc ??= new RhinoDoc();

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;

        public uint RuntimeSerialNumber { get; }

        internal void RaiseReplace() => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this));

        internal void RaiseAdd(RhinoObject obj) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));

        internal void RaiseDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));

        internal void RaiseDeselectAll() => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs());

        public ObjectTable Objects { get; }

        public ViewTable Views { get; }

        public InstanceDefinitionTable InstanceDefinitions { get; }

        /// <summary>The model is in millimetres with an absolute tolerance of 0.001.</summary>
        public double ModelAbsoluteTolerance => 0.001;

        /// <summary>
        /// Fixed in this stub; the host returns the unit system set in the document.
        /// </summary>
        public UnitSystem ModelUnitSystem => UnitSystem.Millimeters;

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes();

        /// <summary>
        /// The description is ignored and nothing is recorded for undo in this stub; only the
        /// serial number is kept, so that EndUndoRecord can match it.
        /// </summary>
        public uint BeginUndoRecord(string description)
        {
            openUndoRecord = ++lastUndoRecord;
            return openUndoRecord;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != openUndoRecord)
            {
                return false;
            }

            openUndoRecord = 0;
            return true;
        }
    }
}
