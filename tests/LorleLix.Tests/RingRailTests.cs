/*
 * Tests the ring rail command, its dialog and the ring size tables. The command tests run through
 * TestHost.RunBehindLicence with a callback that works the dialog's controls once it is shown,
 * then check the result, the printed output and the document. The size tests call
 * RingSizeDictionary and RingSizes directly, and the last test builds a dialog alone and records
 * each radius it raises.
 */
using Eto.Forms;
using LorleLix.Common.Localization;
using LorleLix.Subcommands.RingRail;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace LorleLix.Tests;

public class RingRailTests
{
    /// <summary>
    /// Selects the country in the first combo box and the size in the second by item text; Single
    /// throws if a text matches no item or several, so a renamed entry fails here rather than
    /// silently picking another.
    /// </summary>
    private static Action<RingRailDialog> PickSize(string country, string size) => dialog =>
    {
        var boxes = dialog.Children.OfType<ComboBox>().ToList();
        boxes[0].SelectedIndex = boxes[0].Items.IndexOf(boxes[0].Items.Single(i => i.Text == country));
        boxes[1].SelectedIndex = boxes[1].Items.IndexOf(boxes[1].Items.Single(i => i.Text == size));
    };

    [Fact]
    public void EnterAddsTheRingOfThePickedSize()
    {
        var doc = TestHost.EmptyDoc();

        // The empty answer sends only a return keystroke, which accepts the picked size.
        var result = TestHost.RunBehindLicence(new RingRailCommand(), PickSize("日本", "10"), "");

        Assert.Equal(Result.Success, result);
        var ring = Assert.IsAssignableFrom<Curve>(Assert.Single(doc.Objects).Geometry);
        Assert.True(ring.IsClosed);
        var box = ring.GetBoundingBox(true);
        // Size "10" in this table gives radius 8 (see the diameter test), so the closed ring spans
        // 16 by 16 and is flat in Z.
        GemCommandTests.AssertNear(new Vector3d(16, 16, 0), box.Max - box.Min, 1e-3);
        // A point at radius 8 from the origin shows the ring is centred there.
        Assert.Equal(8.0, ring.PointAt(1.0).DistanceTo(Point3d.Origin), 9);
    }

    [Fact]
    public void CreateWithoutASizeWarnsAndKeepsTheDialogOpen()
    {
        var doc = TestHost.EmptyDoc();
        var closed = false;
        var openAfterCreate = false;

        // The callback clicks the first button with no size chosen; "Escape" then ends the
        // command.
        var (result, output) = TestHost.Capture(() => TestHost.RunBehindLicence(new RingRailCommand(), dialog =>
        {
            dialog.Closed += (_, _) => closed = true;
            dialog.Children.OfType<Button>().First().PerformClick();
            // True only if Closed has not fired and the dialog result still holds Cancel, so the
            // click neither closed nor accepted the dialog.
            openAfterCreate = !closed && dialog.Result == DialogResult.Cancel;
        }, "Escape"));

        Assert.True(openAfterCreate);
        Assert.Equal(Result.Cancel, result);
        Assert.Contains(StringLocalizer.Localize("{RingRailWarnInputBeforeCreate}"), output);
        Assert.Empty(doc.Objects);
    }

    [Fact]
    public void SizeTextsParseWholeNumbersFractionsAndFullWidthSpaces()
    {
        // The second key uses a full-width space between the whole number and the fraction.
        var table = new RingSizeDictionary(RingMeasurementKind.Circumference, new Dictionary<string, double> { { "1/2", 10 }, { "2　1/4", 20 } });

        // "1/2" maps to circumference 10, so the radius is 10 / π / 2, about 1.5915.
        Assert.Equal(10 / Math.PI / 2, table.GetCircleRadius("1/2"), 12);
        // Typing an ordinary space still finds the key written with a full-width one.
        Assert.Equal(20 / Math.PI / 2, table.GetCircleRadius("2 1/4"), 12);
        // Blank text is a FormatException, while a well-formed size that is absent is a
        // KeyNotFoundException.
        Assert.Throws<FormatException>(() => table.GetCircleRadius(" "));
        Assert.Throws<KeyNotFoundException>(() => table.GetCircleRadius("3"));
    }

    [Fact]
    public void DiameterTablesHalveAndCircumferenceTablesDivideByTwoPi()
    {
        // A diameter table halves: "10" holds 16, giving radius 8.
        Assert.Equal(8.0, RingSizes.Sizes["日本"].GetCircleRadius("10"), 12);
        // A circumference table divides by 2π: 54.40 gives about 8.658.
        Assert.Equal(54.40 / Math.PI / 2, RingSizes.Sizes["US"].GetCircleRadius("7"), 12);
    }

    [Fact]
    public void ManualRowReadsDiameterOrCircumferenceAndIgnoresBadText()
    {
        TestHost.Load();
        var dialog = new RingRailDialog();
        var radii = new List<double>();
        dialog.RadiusChanged += (_, radius) => radii.Add(radius);
        var text = dialog.Children.OfType<TextBox>().Single();
        var diameter = dialog.Children.OfType<CheckBox>().First();
        var circumference = dialog.Children.OfType<CheckBox>().Last();

        // With the diameter box active, "18" yields radius 9.
        text.Text = "18";
        circumference.Checked = true;
        Assert.False(diameter.Checked);
        // Unchecking the only checked box is undone, so one of the two always stays checked.
        circumference.Checked = false;
        Assert.True(circumference.Checked);
        // Unparsable text raises no radius and leaves the last one in place.
        text.Text = "abc";

        // Distinct allows the same radius to be raised more than once; the expected order is 9,
        // then about 2.865.
        Assert.Equal(new[] { 9.0, 18 / (2 * Math.PI) }, radii.Distinct());
        Assert.Equal(18 / (2 * Math.PI), dialog.RingRadius, 12);
    }
}
