// Stand-in for the CAD host's SDK: the document with its object table and views.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        private static RhinoDoc activeDoc;
        private uint lastUndoRecord;
        private uint openUndoRecord;

        private RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Views = new ViewTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
        }

        public static RhinoDoc ActiveDoc => activeDoc ??= new RhinoDoc();

        public ObjectTable Objects { get; }

        public ViewTable Views { get; }

        public InstanceDefinitionTable InstanceDefinitions { get; }

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes();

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
