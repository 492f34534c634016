/*
 * Tests licensing when the native guard is not present: plugin loading, the device id, loading a
 * licence file, refusal by a licensed command, the order of field validation, id normalising and
 * string localisation. TestHost.Run runs a command by name with scripted answers and returns its
 * result together with the console output.
 */
using Eto.Forms;
using LorleLix.Common.Localization;
using LorleLix.Licensing;
using Rhino.Commands;
using Rhino.PlugIns;
using Xunit;

namespace LorleLix.Tests;

public class LicensingTests
{
    [Fact]
    public void PlugInLoadsWithoutTheNativeGuard()
    {
        // Loading must still succeed without the guard. Device id lookup then fails with a
        // non-empty reason, and no licence is held.
        Assert.Equal(LoadReturnCode.Success, TestHost.Load());
        Assert.False(NativeGuardService.IsAvailable);
        Assert.False(NativeGuardService.TryGetDeviceId(out _, out var reason));
        Assert.False(string.IsNullOrEmpty(reason));
        Assert.False(LicenseManager.CheckLicense());
    }

    [Fact]
    public void ShowDeviceIdPrintsTheNormalisedIdAndCopiesIt()
    {
        var (result, output) = TestHost.Run("JTShowDeviceId");

        var id = DeviceIdService.GetDeviceId();
        Assert.Equal(Result.Success, result);
        // The returned id already equals its normalised form.
        Assert.Equal(DeviceIdService.Normalize(id), id);
        Assert.NotEmpty(id);
        Assert.Contains(id, output);
        // Besides printing the id, the command leaves it on the clipboard.
        Assert.Equal(id, new Clipboard().Text);
    }

    [Fact]
    public void LoadLicenseRefusesBadFilesAndCancelsOnAnEmptyAnswer()
    {
        // An empty signature trips the missing-field check. A non-empty but meaningless one passes
        // that check and must fail later.
        var missingField = WriteLicense(signature: "");
        var unsigned = WriteLicense(signature: "not-a-signature");

        var (result, output) = TestHost.Run("JTLoadLicense", missingField);
        Assert.Equal(Result.Failure, result);
        Assert.Contains(StringLocalizer.Localize("{LicenseLoadFailed}"), output);

        (result, _) = TestHost.Run("JTLoadLicense", unsigned);
        Assert.Equal(Result.Failure, result);
        // A failed load leaves CheckLicense false.
        Assert.False(LicenseManager.CheckLicense());

        (result, _) = TestHost.Run("JTLoadLicense", "");
        Assert.Equal(Result.Cancel, result);
    }

    [Fact]
    public void LicensedCommandRefusesWithTheLicenceMessage()
    {
        // JTMoveToCenter is refused because no licence was loaded.
        var (result, output) = TestHost.Run("JTMoveToCenter");

        Assert.Equal(Result.Cancel, result);
        Assert.Contains(StringLocalizer.Localize("{LicenseRequiredMessage}"), output);
    }

    [Fact]
    public void ValidateChecksTheVersionFirstThenEachFieldInOrder()
    {
        var license = new LicenseData { Version = "1.0" };
        // A version other than CurrentVersion is reported before any field is looked at.
        Assert.Equal(LicenseError.VersionUnsupported, Assert.Throws<LicenseException>(license.Validate).Error);

        license.Version = LicenseData.CurrentVersion;
        // Each pass expects the next field in the order User, Email, DeviceId, LicenseId,
        // Signature to be named at the end of the message. The field is then filled with a
        // space-padded value, which counts as present.
        foreach (var field in new[] { "User", "Email", "DeviceId", "LicenseId", "Signature" })
        {
            var error = Assert.Throws<LicenseException>(license.Validate);
            Assert.Equal(LicenseError.MissingField, error.Error);
            Assert.EndsWith(field, error.Message);
            typeof(LicenseData).GetProperty(field).SetValue(license, " x ");
        }

        license.Validate();
    }

    [Fact]
    public void NormalizeTrimsAndUpperCases()
    {
        Assert.Equal("AB12", DeviceIdService.Normalize(" ab12 "));
        // Null normalises to an empty string rather than throwing.
        Assert.Equal(string.Empty, DeviceIdService.Normalize(null));
    }

    [Fact]
    public void LocalizeReplacesKnownKeysAndKeepsUnknownOnes()
    {
        Assert.Equal("OK / Cancel", StringLocalizer.Localize("{Ok} / {Cancel}"));
        // Unknown keys are returned unchanged, braces included.
        Assert.Equal("{NoSuchKey}", StringLocalizer.Localize("{NoSuchKey}"));
    }

    private static string WriteLicense(string signature)
    {
        // A fresh GUID name keeps files from separate calls apart.
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.lic");
        // The file carries this machine's device id, so only the signature differs between calls.
        File.WriteAllText(path, $$"""
            {"Version":"1","User":"A User","Email":"user@example.com","DeviceId":"{{DeviceIdService.GetDeviceId()}}","LicenseId":"L-1","Signature":"{{signature}}"}
            """);
        return path;
    }
}
