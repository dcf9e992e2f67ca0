/*
 * Checks at startup whether a usable license exists, using the settings file path given at
 * construction and the QlmLicense object it creates and exposes. ValidateLicenseAtStartup first
 * checks the settings file, then reads the stored keys. Only when an activation key is stored does
 * it ask the library to validate that key against this machine's name. Callers use the same
 * exposed object to store or delete keys, so reads and writes go through one instance.
 */
using QlmLicenseLib;

namespace TeldeDex.QLM
{
    public class LicenseValidator
    {
        private readonly string settingsFile;

        public LicenseValidator(string settingsFile)
        {
            this.settingsFile = settingsFile;
            QlmLicenseObject = new QlmLicense();
        }

        public QlmLicense QlmLicenseObject { get; }

        public string CustomData1 { get; set; }

        public string CustomData2 { get; set; }

        public string CustomData3 { get; set; }

        // False when the license must go through the wizard; needsActivation is set when no key is stored yet.
        public bool ValidateLicenseAtStartup(ELicenseBinding binding, ref bool needsActivation, ref string message)
        {
            // Reset first, because the caller's ref value comes in as is: without this, a true
            // from an earlier call would survive a later failure of another kind.
            needsActivation = false;
            if (!QlmLicenseObject.ValidateSettingsFile(settingsFile, ref message))
            {
                return false;
            }
            string activationKey = string.Empty;
            string computerKey = string.Empty;
            QlmLicenseObject.ReadKeys(ref activationKey, ref computerKey);
            // An empty or absent activation key means nothing was ever activated, so activation is
            // flagged rather than a validation error reported.
            if (string.IsNullOrEmpty(activationKey))
            {
                needsActivation = true;
                return false;
            }
            return QlmLicenseObject.ValidateLicense(activationKey, computerKey, new QlmHardware().GetMachineName(), ref message);
        }
    }
}
