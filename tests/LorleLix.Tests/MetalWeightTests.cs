/*
 * Tests the metal weight command. It measures the volume of a selected solid and writes one line
 * per metal giving volume in mm³ and weight in grams, using the specific gravities set in its
 * dialog. The dialog callback keeps a reference to the dialog, so the tests can click its buttons
 * or send view mouse events after RunBehindLicence returns. The printed lines are then parsed by
 * Weights.
 */
using System.Text.RegularExpressions;
using Eto.Forms;
using LorleLix.Common.Localization;
using LorleLix.Common.Settings;
using LorleLix.Subcommands.MetalWeight;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace LorleLix.Tests;

public class MetalWeightTests
{
    /// <summary>A cylinder of radius 5 mm and height 10 mm lofted between two circles; capped, it is a solid.</summary>
    private static Brep Cylinder(bool capped)
    {
        var top = Plane.WorldXY;
        top.Origin = new Point3d(0, 0, 10);
        // A straight loft between two circles gives only the open side wall. CapPlanarHoles closes
        // both ends with tolerance 0.001.
        var side = Brep.CreateFromLoft(new Curve[] { new Circle(Plane.WorldXY, 5).ToNurbsCurve(), new Circle(top, 5).ToNurbsCurve() }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false)[0];
        return capped ? side.CapPlanarHoles(0.001) : side;
    }

    /// <summary>
    /// In multiline mode, group 1 is the metal name and group 2 the weight; \r? accepts CRLF
    /// endings. A repeated metal name would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, double> Weights(string output) =>
        Regex.Matches(output, @"^(.+), Volume .* mm³, Weight (.+) g\r?$", RegexOptions.Multiline)
            .ToDictionary(m => m.Groups[1].Value, m => double.Parse(m.Groups[2].Value));

    [Fact]
    public void OkWritesTheWeightOfTheSolidInEachMetal()
    {
        var doc = TestHost.EmptyDoc();
        doc.Objects.AddBrep(Cylinder(capped: true));
        SettingsDialog<MetalWeightSettings> shown = null;

        var result = TestHost.RunBehindLicence(new MetalWeightCommand(), dialog =>
        {
            shown = dialog;
            var steppers = dialog.Children.OfType<NumericStepper>().ToList();
            // The first two steppers map to Silver950 and Silver925, as the weight assertions
            // show.
            steppers[0].Value = 10.4;
            steppers[1].Value = 10.3;
        }, "1");
        var (_, output) = TestHost.Capture(() =>
        {
            // The Ok button is found by its localised text, so a changed label breaks this lookup.
            shown.Children.OfType<Button>().First(b => b.Text == StringLocalizer.Localize("{Ok}")).PerformClick();
            return 0;
        });

        Assert.Equal(Result.Success, result);
        var weights = Weights(output);
        // π × 5² × 10 mm³ is 0.785 cm³; the stand-in's cylinder is a 96-sided prism, 0.07 % smaller.
        Assert.Equal(785.4, double.Parse(Regex.Match(output, @"^Silver950, Volume (.+) mm³", RegexOptions.Multiline).Groups[1].Value), 1.0);
        // 785.4 mm³ is 0.7854 cm³, and 0.7854 × 10.4 is about 8.17 g.
        Assert.Equal(0.7854 * 10.4, weights["Silver950"], 0.01);
        Assert.Equal(0.7854 * 10.3, weights["Silver925"], 0.01);
        // A metal whose gravity was left at its initial value weighs 0, and 15 metals are printed
        // in all.
        Assert.Equal(0, weights["Platinum 950"]);
        Assert.Equal(15, weights.Count);
    }

    [Fact]
    public void ResetClearsEveryGravityAndARightClickClosesWithOk()
    {
        var doc = TestHost.EmptyDoc();
        doc.Objects.AddBrep(Cylinder(capped: true));
        SettingsDialog<MetalWeightSettings> shown = null;
        TestHost.RunBehindLicence(new MetalWeightCommand(), dialog =>
        {
            shown = dialog;
            dialog.Children.OfType<NumericStepper>().First().Value = 19.3;
            // Reset is clicked after 19.3 is entered, so the assertions show Reset overriding a
            // value set by hand.
            dialog.Children.OfType<Button>().First(b => b.Text == StringLocalizer.Localize("{Reset}")).PerformClick();
        }, "1");

        var (_, output) = TestHost.Capture(() =>
        {
            // A right-button down and up in the active view closes the dialog as Ok and prints the
            // weights.
            MouseCallback.Send(MouseCallback.Kind.Down, MouseButton.Right, doc.Views.ActiveView, default);
            return MouseCallback.Send(MouseCallback.Kind.Up, MouseButton.Right, doc.Views.ActiveView, default);
        });

        Assert.All(Weights(output).Values, w => Assert.Equal(0, w));
        Assert.All(shown.Children.OfType<NumericStepper>(), s => Assert.Equal(0, s.Value));
    }

    [Fact]
    public void AnOpenBrepAddsNothingAndTheCommandFails()
    {
        var doc = TestHost.EmptyDoc();
        doc.Objects.AddBrep(Cylinder(capped: false));

        // An uncapped wall is no valid solid, so the command fails and prints the no-valid-solid
        // message.
        var (result, output) = TestHost.Capture(() => TestHost.RunBehindLicence(new MetalWeightCommand(), null, "1"));

        Assert.Equal(Result.Failure, result);
        Assert.Contains(StringLocalizer.Localize("{MetalWeightNoValidSolid}"), output);
    }
}
