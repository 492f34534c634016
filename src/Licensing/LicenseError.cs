/*
 * Reasons a license can fail: format, missing field, signature, device or version.
 */
namespace LorleLix.Licensing
{
    internal enum LicenseError
    {
        InvalidFormat,
        MissingField,
        InvalidSignature,
        DeviceMismatch,
        VersionUnsupported
    }
}
