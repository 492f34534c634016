using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using LorleLix.Common.Localization;

namespace LorleLix.Subcommands.GemReport;

/// <summary>
/// Lists one row per gem group: its kind, diameter and piece count. Selecting a row raises
/// ReportEntrySelected with that group; clearing the selection raises it with null.
/// </summary>
internal class GemReportWindow : Form
{
    private readonly ListBox list = new ListBox();
    private List<GemReportEntry> entries = new List<GemReportEntry>();

    public event EventHandler<GemReportEntry> ReportEntrySelected;

    public GemReportWindow(List<GemReportEntry> entries)
    {
        Title = StringLocalizer.Localize("{GemReportTitle}");
        Padding = new Padding(5);
        MinimumSize = new Size(280, 200);

        var header = new Label { Text = StringLocalizer.Localize("{GemReportKind}\t{GemReportDiameter}\t{GemReportPieceCount}") };
        list.SelectedIndexChanged += (_, _) =>
        {
            var index = list.SelectedIndex;
            ReportEntrySelected?.Invoke(this, index >= 0 && index < this.entries.Count ? this.entries[index] : null);
        };

        Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Spacing = 5,
            Items = { header, new StackLayoutItem(list, true) }
        };

        SetReport(entries);
    }

    /// <summary>
    /// Replaces the rows with the given groups.
    /// </summary>
    public void SetReport(List<GemReportEntry> entries)
    {
        this.entries = entries;
        list.Items.Clear();
        list.Items.AddRange(entries.Select(entry => new ListItem { Text = $"{entry.Kind}\t{entry.Diameter:0.00}\t{entry.Gems.Count}" }));
    }
}
