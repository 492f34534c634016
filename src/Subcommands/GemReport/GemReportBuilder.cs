/*
 * Groups gem objects into report rows by gem kind and diameter, and returns the rows sorted by
 * kind and then by diameter. Pairs with null gem data and placeholder circles are skipped. Each
 * remaining gem is matched against the rows built so far by a linear search.
 */
using System.Collections.Generic;
using System.Linq;
using LorleLix.Common.Storage;
using Rhino.DocObjects;

namespace LorleLix.Subcommands.GemReport;

internal static class GemReportBuilder
{
    private const double Epsilon = 0.0001;

    public static List<GemReportEntry> Build(IEnumerable<(RhinoObject obj, GemData gem)> gems)
    {
        var entries = new List<GemReportEntry>();

        foreach (var (obj, gem) in gems)
        {
            if (gem == null || gem.GemKind == GemKind.GemPlaceholderCircle) continue;

            // A gem joins a row of the same kind when its diameter is within 0.0001 of that row's
            // diameter, which is the first gem's diameter and is never updated; e.g. 1.50005 joins
            // a 1.5 row, while 1.5002 starts a new one.
            var existing = entries.Find(entry => entry.Kind == gem.GemKind && CloseTo(gem.Diameter, entry.Diameter));

            if (existing != null)
                existing.Gems.Add((obj, gem));
            else
            {
                var newEntry = new GemReportEntry
                {
                    Diameter = gem.Diameter,
                    Kind = gem.GemKind,
                    Gems = [(obj, gem)]
                };
                entries.Add(newEntry);
            }
        }
        return entries.OrderBy(entry => entry.Kind).ThenBy(entry => entry.Diameter).ToList();
    }

    private static bool CloseTo(this double a, double b) => System.Math.Abs(a - b) < Epsilon;
}
