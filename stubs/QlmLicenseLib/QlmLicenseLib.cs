// Stand-in for the license library QlmLicenseLib, which cannot be had here: only the members that this
// program calls, written from their callers. No license passes it: it refuses every stored key, enables
// no feature, and its license server cannot be reached, so every activation is refused.
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace QlmLicenseLib
{
    public enum ELicenseBinding
    {
        UserDefined
    }

    public interface ILicenseInfo
    {
        string ComputerKey { get; }
    }

    public class LicenseInfo : ILicenseInfo
    {
        public string ComputerKey { get; set; }
    }

    public class QlmHardware
    {
        public string GetMachineName()
        {
            return Environment.MachineName;
        }
    }

    public class QlmLicense
    {
        private const string KeysKey = @"Software\QlmLicenseLib";

        public bool FavorMachineLevelLicenseKey { get; set; }

        public int MaxDaysOffline { get; set; }

        public bool ValidateSettingsFile(string file, ref string error)
        {
            try
            {
                XDocument.Load(file);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException)
            {
                error = ex.Message;
                return false;
            }
        }

        // A relative file name is taken from the program's own folder; the last flag is not used here.
        public void LaunchProcess(string file, string arguments, bool wait, bool flag)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            using (Process process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false }))
            {
                if (wait)
                {
                    process.WaitForExit();
                }
            }
        }

        public void ReadKeys(ref string activationKey, ref string computerKey)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeysKey))
            {
                activationKey = key?.GetValue("ActivationKey") as string ?? string.Empty;
                computerKey = key?.GetValue("ComputerKey") as string ?? string.Empty;
            }
        }

        public void StoreKeys(string activationKey, string computerKey)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeysKey))
            {
                key.SetValue("ActivationKey", activationKey ?? string.Empty);
                key.SetValue("ComputerKey", computerKey ?? string.Empty);
            }
        }

        public void DeleteKeysEx(bool activationKey, bool computerKey, bool flag3, bool flag4, ref string error)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeysKey, true))
            {
                if (activationKey)
                {
                    key?.DeleteValue("ActivationKey", false);
                }
                if (computerKey)
                {
                    key?.DeleteValue("ComputerKey", false);
                }
            }
        }

        public bool ValidateLicense(string activationKey, string computerKey, string computerId, ref string message)
        {
            message = "The license key is not valid on this computer.";
            return false;
        }

        public bool IsFeatureEnabledEx(int featureSet, int feature)
        {
            return false;
        }

        public void ActivateLicense(string url, string activationKey, string computerId, string computerName, string version, string userData, ref string response)
        {
            response = new XElement("activation", new XAttribute("error", "No license server can be reached: nothing was activated.")).ToString();
        }

        public bool ParseResults(string response, ref ILicenseInfo info, ref string message)
        {
            message = (string)XElement.Parse(response).Attribute("error");
            return false;
        }
    }
}
