/*
 * Holds the fields of a license record and checks that the record is complete. Validate rejects
 * any version other than "1" and any required field that is null, empty or whitespace. It throws a
 * LicenseException that carries a LicenseError category along with the message.
 */
using System;

namespace LorleLix.Licensing
{
    public class LicenseData
    {
        public const string CurrentVersion = "1";

        public string Version { get; set; }

        public string User { get; set; }

        public string Email { get; set; }

        public string DeviceId { get; set; }

        public string LicenseId { get; set; }

        public string Signature { get; set; }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, so a record missing both User
        /// and Email reports only User. A null Version gives the message "Unsupported license
        /// version: ". Signature is checked only for presence here, not for correctness.
        /// </summary>
        public void Validate()
        {
            if (Version != CurrentVersion)
            {
                throw new LicenseException(LicenseError.VersionUnsupported, $"Unsupported license version: {Version}");
            }

            if (string.IsNullOrWhiteSpace(User))
            {
                throw new LicenseException(LicenseError.MissingField, "License missing required field: User");
            }

            if (string.IsNullOrWhiteSpace(Email))
            {
                throw new LicenseException(LicenseError.MissingField, "License missing required field: Email");
            }

            if (string.IsNullOrWhiteSpace(DeviceId))
            {
                throw new LicenseException(LicenseError.MissingField, "License missing required field: DeviceId");
            }

            if (string.IsNullOrWhiteSpace(LicenseId))
            {
                throw new LicenseException(LicenseError.MissingField, "License missing required field: LicenseId");
            }

            if (string.IsNullOrWhiteSpace(Signature))
            {
                throw new LicenseException(LicenseError.MissingField, "License missing required field: Signature");
            }
        }
    }

    /// <summary>
    /// Error lets callers branch on the kind of failure without parsing the message text.
    /// </summary>
    internal class LicenseException : Exception
    {
        public LicenseError Error { get; }

        public LicenseException(LicenseError error, string message) : base(message)
        {
            Error = error;
        }
    }
}
