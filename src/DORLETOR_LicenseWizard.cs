/*
 * Decides at form load whether the product's license is valid and records the outcome in the
 * registry, then always ends the process, so the form is never shown. The constructor reads the
 * product name, title and code from the first line of a settings file beside the assembly. From
 * them it builds a chain of registry key paths, the license file path and the validator. Form_Load
 * chooses between validating first or running the external wizard first, depending on a registry
 * flag. Every path maps enabled feature bits to a license-type number stored under regKeyL1M1.
 * Simple3Des gives TripleDES encryption with Base64 text, keyed from a SHA1 hash of a passphrase.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using TeldeDex.My;
using TeldeDex.QLM;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using QlmLicenseLib;
using App.Strings;

namespace TeldeDex
{
    [DesignerGenerated]
    public class DORLETOR_LicenseWizard : Form
    {
        /// <summary>
        /// Built in the constructor from licenseFilename; every license check, activation and key
        /// read goes through its QlmLicenseObject.
        /// </summary>
        protected LicenseValidator Validator;

        public static string connectError;

        public static bool noConnection;

        /// <summary>
        /// These three come from the first settings line, split into fields 0, 1 and 2; all
        /// registry paths and the license file name are derived from them.
        /// </summary>
        private string productName;
        private string productTitle;
        private string productCode;
        /// <summary>
        /// Each key extends the one before it, so regKeyL1M1 is the deepest; the license type, date
        /// stamp and flag values live there, while customerName is read from regKey.
        /// </summary>
        private string regKey;
        private string regKeyVendor;
        private string regKeyL1M1;
        private bool standAlone;
        private bool validateLicenseIsOnline;

        /// <summary>
        /// Sits in the assembly directory, named from productTitle and productCode; it is checked
        /// with ValidateSettingsFile and passed to the wizard process.
        /// </summary>
        private string licenseFilename;
        /// <summary>
        /// Set once to UserDefined in the constructor and passed to every ValidateLicenseAtStartup
        /// call.
        /// </summary>
        private ELicenseBinding licenseBinding;

        /// <summary>
        /// Filled only by the ReadKeys call in Form_Load's second branch.
        /// </summary>
        private string productPageUrl1;
        private string productPageUrl2;

        private Simple3Des simple3DES;

        /// <summary>
        /// Taken from QlmHardware in the constructor and sent as the computer identifier in
        /// ActivateLicenseKey, alongside Environment.MachineName.
        /// </summary>
        private string g_ProductMachineName;

        /// <summary>
        /// Read once in the constructor; later registry writes of the type value do not update this
        /// field, so Form_Load's offline-day rules see the value from process start.
        /// </summary>
        private int licenseType;

        /// <summary>
        /// Compared case-sensitively in ValidateCustomerFeature; a missing registry value compares
        /// equal only to an empty string there.
        /// </summary>
        private string customerName;
        private string companyName;

        private IContainer components;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static DORLETOR_LicenseWizard()
        {
            // Static, so the values are shared by every instance of the form.
            connectError = string.Empty;
            noConnection = false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public DORLETOR_LicenseWizard()
        {
            Load += this.Form_Load;
            productName = string.Empty;
            productTitle = string.Empty;
            productCode = string.Empty;
            regKey = string.Empty;
            regKeyVendor = string.Empty;
            regKeyL1M1 = string.Empty;
            standAlone = false;
            validateLicenseIsOnline = true;
            productPageUrl1 = string.Empty;
            productPageUrl2 = string.Empty;
            customerName = string.Empty;
            companyName = string.Empty;
            InitializeComponent();
            // The settings file and the license file are both looked up in the folder of the
            // executing assembly.
            string text = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string settingsPath = Path.Combine(text, UtilsProject.GetString(50));
            // Only the first line is read; a missing file throws here, and a line with fewer than
            // three separated fields makes the indexing below throw.
            StreamReader streamReader = new StreamReader(settingsPath);
            string[] array = Strings.Split(streamReader.ReadLine(), UtilsProject.GetString(76));
            productName = array[0];
            productTitle = array[1];
            productCode = array[2];
            // Example of the chain: regKey is a prefix plus productName, regKeyVendor appends a
            // separator and productTitle, and regKeyL1M1 appends the same separator and
            // productCode.
            regKey = UtilsProject.GetString(82) + productName;
            regKeyVendor = regKey + UtilsProject.GetString(140) + productTitle;
            regKeyL1M1 = regKeyVendor + UtilsProject.GetString(140) + productCode;
            licenseFilename = Path.Combine(text, productTitle + UtilsProject.GetString(146) + productCode + UtilsProject.GetString(152));
            Validator = new LicenseValidator(licenseFilename);
            Validator.QlmLicenseObject.FavorMachineLevelLicenseKey = true;
            QlmHardware qlmHardware = new QlmHardware();
            g_ProductMachineName = qlmHardware.GetMachineName();
            licenseBinding = ELicenseBinding.UserDefined;
            // Conversions.ToInteger turns a missing value into 0, so an absent entry reads as
            // license type 0.
            licenseType = Conversions.ToInteger(MyProject.Computer.Registry.GetValue(regKeyL1M1, UtilsProject.GetString(170), null));
            customerName = Conversions.ToString(MyProject.Computer.Registry.GetValue(regKey, UtilsProject.GetString(180), null));
            Validator.CustomData1 = UtilsProject.GetString(210);
            Validator.CustomData2 = UtilsProject.GetString(226);
            Validator.CustomData3 = UtilsProject.GetString(244);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(12f, 25f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(274, 229);
            this.Name = UtilsProject.GetString(756);
            this.Text = UtilsProject.GetString(794);
            this.ResumeLayout(false);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Form_Load(object sender, EventArgs e)
        {
            bool isStandAlone = false;
            string str = string.Empty;
            calcUseDays(DateTime.Today);
            // If no date stamp exists, one is seeded as yesterday's date, so the read on the next
            // line never gets null.
            if (string.IsNullOrEmpty(Conversions.ToString(MyProject.Computer.Registry.GetValue(regKeyL1M1, UtilsProject.GetString(286), null))))
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(286), DateAndTime.DateAdd(DateInterval.Day, -1.0, DateTime.Today).ToShortDateString());
            }
            calcUseDays(Conversions.ToDate(MyProject.Computer.Registry.GetValue(regKeyL1M1, UtilsProject.GetString(286), null)));
            bool flag;
            // A missing flag compares equal to 0 under VB object comparison, so a first run takes
            // this branch.
            if (Operators.ConditionalCompareObjectEqual(MyProject.Computer.Registry.GetValue(regKeyL1M1, UtilsProject.GetString(298), null), 0, false))
            {
                // Types 1 and 4 allow 90 days offline; for type 4 a failed customer check drops
                // this to 0 before validation.
                if (licenseType == 1 | licenseType == 4)
                {
                    Validator.QlmLicenseObject.MaxDaysOffline = 90;
                    // ValidateCustomerFeature also writes the stored type and may delete the keys,
                    // so calling it changes registry state as well as giving a result.
                    if (licenseType == 4 && !ValidateCustomerFeature())
                    {
                        Validator.QlmLicenseObject.MaxDaysOffline = 0;
                    }
                }
                flag = Validator.ValidateLicenseAtStartup(licenseBinding, ref isStandAlone, ref str);
                if (isStandAlone | !flag)
                {
                    // RunLicenseWizard returns 4 only when the settings file is rejected, which
                    // ends the process.
                    if (RunLicenseWizard() == 4)
                    {
                        Environment.Exit(0);
                    }
                    flag = Validator.ValidateLicenseAtStartup(licenseBinding, ref isStandAlone, ref str);
                    // A second failure resets the stored type to 0 before exiting.
                    if (!flag)
                    {
                        MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 0);
                        Environment.Exit(0);
                    }
                    // Bits of feature set 0 are tested in order 1, 2, 4, 8, and the first match
                    // wins. If bits 2 and 8 are both on, 2 is stored. For bit 4,
                    // ValidateCustomerFeature stores 4 or 0 itself.
                    if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 1))
                    {
                        MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 1);
                    }
                    else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 2))
                    {
                        MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 2);
                    }
                    else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 4))
                    {
                        ValidateCustomerFeature();
                    }
                    else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 8))
                    {
                        MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 8);
                    }
                    else
                    {
                        MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 0);
                    }
                    // Today's date is stamped only after a successful revalidation.
                    MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(286), DateTime.Today.ToShortDateString());
                    Environment.Exit(0);
                }
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(286), DateTime.Today.ToShortDateString());
                Environment.Exit(0);
                return;
            }
            // Resets the flag so the next start takes the validate-first branch.
            MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(298), 0);
            if (RunLicenseWizard() == 4)
            {
                Environment.Exit(0);
            }
            // The same offline-day rule as in the first branch, applied here after the wizard has
            // run.
            if (licenseType == 1 | licenseType == 4)
            {
                Validator.QlmLicenseObject.MaxDaysOffline = 90;
                if (licenseType == 4 && !ValidateCustomerFeature())
                {
                    Validator.QlmLicenseObject.MaxDaysOffline = 0;
                }
            }
            flag = Validator.ValidateLicenseAtStartup(licenseBinding, ref isStandAlone, ref str);
            if (!flag)
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 0);
                Environment.Exit(0);
            }
            // Reads the stored keys into the productPageUrl fields before the feature mapping.
            Validator.QlmLicenseObject.ReadKeys(ref productPageUrl1, ref productPageUrl2);
            if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 1))
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 1);
            }
            else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 2))
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 2);
            }
            else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 4))
            {
                ValidateCustomerFeature();
            }
            else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 8))
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 8);
            }
            else
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 0);
            }
            Environment.Exit(0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int RunLicenseWizard()
        {
            string text = string.Empty;
            string databaseConnectionString = Conversions.ToString(MyProject.Computer.Registry.GetValue(regKeyL1M1, UtilsProject.GetString(314), null));
            if (!Validator.QlmLicenseObject.ValidateSettingsFile(licenseFilename, ref text))
            {
                MessageBox.Show(this, text, productTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return 4;
            }
            // The format string receives the license file path as argument {0}.
            string parameters = string.Format(UtilsProject.GetString(346), licenseFilename);
            Validator.QlmLicenseObject.LaunchProcess(databaseConnectionString + UtilsProject.GetString(382), parameters, true, false);
            return 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool CheckSerialNumberFile()
        {
            string text = Conversions.ToString(MyProject.Computer.Registry.GetValue(regKeyL1M1, UtilsProject.GetString(314), null));
            // These locals hide the fields of the same names; ReadKeys fills them, and the fields
            // are left unchanged.
            string productCode = string.Empty;
            string productName = string.Empty;
            text += UtilsProject.GetString(426);
            if (!File.Exists(text))
            {
                return false;
            }
            string serialNumberFileName = new StreamReader(text).ReadLine();
            if (string.IsNullOrEmpty(serialNumberFileName))
            {
                return false;
            }
            Validator.QlmLicenseObject.ReadKeys(ref productCode, ref productName);
            if (string.IsNullOrEmpty(productCode))
            {
                ActivateLicenseKey(ref serialNumberFileName);
            }
            else if (Operators.CompareString(productCode, serialNumberFileName, false) != 0)
            {
                ActivateLicenseKey(ref serialNumberFileName);
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ActivateLicenseKey(ref string text)
        {
            string licenseInfo = string.Empty;
            Validator.QlmLicenseObject.ActivateLicense(string.Empty, text, g_ProductMachineName, Environment.MachineName, UtilsProject.GetString(458), string.Empty, ref licenseInfo);
            ILicenseInfo licenseInfo2 = new LicenseInfo();
            string message = string.Empty;
            if (Validator.QlmLicenseObject.ParseResults(licenseInfo, ref licenseInfo2, ref message))
            {
                Validator.QlmLicenseObject.StoreKeys(text, licenseInfo2.ComputerKey);
                if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 1))
                {
                    MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 1);
                }
                else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 2))
                {
                    MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 2);
                }
                else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 4))
                {
                    MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 4);
                }
                else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(0, 8))
                {
                    MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 8);
                }
                else
                {
                    MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 0);
                }
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ValidateCustomerFeature()
        {
            string text = string.Empty;
            // The non-short-circuit & evaluates both the feature test and the name compare every
            // time.
            if (Validator.QlmLicenseObject.IsFeatureEnabledEx(1, 16) & Operators.CompareString(customerName, UtilsProject.GetString(474), false) == 0)
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 4);
            }
            else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(1, 8) & Operators.CompareString(customerName, UtilsProject.GetString(486), false) == 0)
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 4);
            }
            else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(1, 4) & Operators.CompareString(customerName, UtilsProject.GetString(498), false) == 0)
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 4);
            }
            else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(1, 2) & Operators.CompareString(customerName, UtilsProject.GetString(510), false) == 0)
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 4);
            }
            else if (Validator.QlmLicenseObject.IsFeatureEnabledEx(1, 1) & Operators.CompareString(customerName, UtilsProject.GetString(474), false) == 0)
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 4);
            }
            else
            {
                MyProject.Computer.Registry.SetValue(regKeyL1M1, UtilsProject.GetString(170), 0);
                Interaction.MsgBox(UtilsProject.GetString(522), MsgBoxStyle.Critical, productTitle);
                Validator.QlmLicenseObject.DeleteKeysEx(true, true, false, false, ref text);
                return false;
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string ReadDecryptedValue()
        {
            Simple3Des simple3DES = new Simple3Des(UtilsProject.GetString(728));
            string encryptedtext = Conversions.ToString(MyProject.Computer.Registry.GetValue(regKeyL1M1, UtilsProject.GetString(748), null));
            string result = simple3DES.DecryptData(encryptedtext);
            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int calcUseDays(DateTime date)
        {
            DateTime value = new DateTime(1951, 5, 31);
            TimeSpan timeSpan = date.Subtract(value);
            return timeSpan.Days;
        }
    }
    /// <summary>
    /// Wraps a TripleDES provider whose key and IV are derived from hashes, and exchanges
    /// ciphertext as Base64 text.
    /// </summary>
    public sealed class Simple3Des
    {
        private TripleDESCryptoServiceProvider tripleDes;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private byte[] TruncateHash(string key, int length)
        {
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            byte[] bytes = Encoding.Unicode.GetBytes(key);
            byte[] hash = sha1.ComputeHash(bytes);
            return (byte[])Utils.CopyArray(hash, new byte[length]);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Simple3Des(string key)
        {
            this.tripleDes = new TripleDESCryptoServiceProvider();
            // The default TripleDES KeySize of 192 bits asks TruncateHash for 24 bytes.
            this.tripleDes.Key = this.TruncateHash(key, this.tripleDes.KeySize / 8);
            // The IV is derived the same way from a constant input, so every instance with the
            // same passphrase produces identical output for identical plaintext.
            this.tripleDes.IV = this.TruncateHash("", this.tripleDes.BlockSize / 8);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string EncryptData(string plaintext)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(plaintext);
            MemoryStream memoryStream = new MemoryStream();
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, this.tripleDes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                cryptoStream.Write(bytes, 0, bytes.Length);
                // FlushFinalBlock writes the padded last block; without it the final partial block
                // would be missing from the output.
                cryptoStream.FlushFinalBlock();
            }
            // MemoryStream.ToArray still works after the CryptoStream has closed the memory
            // stream.
            return Convert.ToBase64String(memoryStream.ToArray());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string DecryptData(string encryptedtext)
        {
            byte[] encryptedBytes = Convert.FromBase64String(encryptedtext);
            MemoryStream memoryStream = new MemoryStream();
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, this.tripleDes.CreateDecryptor(), CryptoStreamMode.Write))
            {
                cryptoStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                cryptoStream.FlushFinalBlock();
            }
            // Decodes as UTF-16 to match the encoding used in EncryptData.
            return Encoding.Unicode.GetString(memoryStream.ToArray());
        }
    }
}
