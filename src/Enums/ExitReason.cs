/*
 * A closed set of string-valued reasons. The constructor is private, so only the six static fields
 * exist, and reasons compare by reference.
 */
namespace GarleTro.Enums
{
    // Why the installer exits: one named instance per reason, whose text is the label of the
    // "Installer Exit" analytics event ((string)exitReason).
    public sealed class ExitReason
    {
        public static readonly ExitReason InstalledSuccessfully = new ExitReason("Installed Successfully");
        public static readonly ExitReason CancelledAfterStartingDownload = new ExitReason("Cancelled After Starting Download");
        public static readonly ExitReason DownloadFailed = new ExitReason("Download Failed");
        public static readonly ExitReason ChecksumError = new ExitReason("Checksum Error");
        public static readonly ExitReason SetupExtractError = new ExitReason("Setup Extract Error");
        public static readonly ExitReason InstallationFailed = new ExitReason("Installation Failed");

        private readonly string _value;

        private ExitReason(string value)
        {
            _value = value;
        }

        /// <summary>
        /// Casting a null reason yields null instead of throwing.
        /// </summary>
        public static explicit operator string(ExitReason exitReason)
        {
            return exitReason?._value;
        }

        /// <summary>
        /// Gives the same text as the cast; for example ChecksumError gives "Checksum Error".
        /// </summary>
        public override string ToString()
        {
            return _value;
        }
    }
}
