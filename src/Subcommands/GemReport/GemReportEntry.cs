/*
 * One report row: a gem kind, the diameter of the first gem grouped into the row, and every gem
 * grouped under them.
 */
using System.Collections.Generic;
using LorleLix.Common.Storage;
using Rhino.DocObjects;

namespace LorleLix.Subcommands.GemReport;

internal class GemReportEntry
{
    public double Diameter { get; set; }
    public GemKind Kind { get; set; }
    public List<(RhinoObject obj, GemData gem)> Gems { get; set; }
}
