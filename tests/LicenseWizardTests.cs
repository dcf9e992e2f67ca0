/*
 * Tests the license wizard end to end by starting the built executable under mono with a fresh
 * temporary HOME, so each run sees its own Mono file registry. A test seeds values.xml files with
 * WriteValues, runs Start, then reads results back with ReadValue. Start can also press Return on
 * a message window through xdotool, which tests expecting a message box need so the program can
 * exit. The last two tests call Simple3Des and LicenseValidator in process, where the license
 * library uses the test runner's own current-user registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;
using QlmLicenseLib;
using TeldeDex;
using TeldeDex.QLM;
using Xunit;

public class LicenseWizardTests
{
    // The registry keys (as Mono keeps them under $HOME/.mono/registry) and value names that follow
    // from Product.txt, App.config and the license library stand-in.
    private const string ProgramKey = "software/dorletor/dorletor/lw";
    private const string LibraryKey = "software/qlmlicenselib";
    private const string Title = "Dorletor";
    private const string LicenseFile = "Dorletor_LW.xml";

    /// <summary>
    /// The test output folder, where the built program and its license settings file must sit
    /// beside the test assembly; Start runs the program from here unless given another folder.
    /// </summary>
    private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Outcome of one program run; MessageClosed becomes true once any xdotool press found its
    /// window.
    /// </summary>
    private sealed class Run
    {
        public int ExitCode;
        public string Output;
        public bool MessageClosed;
    }

    /// <summary>
    /// A new folder under the temp directory named by a GUID in N format (32 hex digits, no
    /// dashes), used as HOME and, in one test, as a program folder.
    /// </summary>
    private static string NewHome()
    {
        string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    /// <summary>
    /// Writes the whole values.xml of one key and replaces any values already there, so all values
    /// of a key must go in one call.
    /// </summary>
    private static void WriteValues(string home, string key, string values)
    {
        string dir = Path.Combine(home, ".mono/registry/CurrentUser", key);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + values + "</values>");
    }

    /// <summary>
    /// Gives the text of the named value, so an int stored as 0 reads as "0"; it gives null when
    /// the key's file or the value is absent, which is how deleted values are checked.
    /// </summary>
    private static string ReadValue(string home, string key, string name)
    {
        string file = Path.Combine(home, ".mono/registry/CurrentUser", key, "values.xml");
        return File.Exists(file)
            ? XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault()
            : null;
    }

    // Starts the built program under mono with a HOME of its own, pressing Return on any window titled closeTitle.
    private static Run Start(string folder, string home, string closeTitle = null)
    {
        var info = new ProcessStartInfo("mono", "DORLETOR_LicenseWizard.exe") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
        info.EnvironmentVariables["HOME"] = home;
        var run = new Run();
        using (Process program = Process.Start(info))
        {
            // Stdout is read asynchronously before waiting, so a child that fills the pipe cannot
            // stall while the test waits for it to exit.
            Task<string> output = program.StandardOutput.ReadToEndAsync();
            // Polls every 500 ms; the check at i == 120 fires after the 121st failed wait, about
            // 60.5 seconds, then kills the program and fails the test.
            for (int i = 0; !program.WaitForExit(500); i++)
            {
                if (i == 120)
                {
                    program.Kill();
                    throw new TimeoutException("the program did not exit");
                }
                if (closeTitle != null)
                {
                    // The ^ and $ anchors match only a window named exactly closeTitle, and %1 is
                    // the first match. xdotool exits nonzero while no such window is visible, so
                    // the press is retried on every poll.
                    var press = new ProcessStartInfo("xdotool", "search --onlyvisible --name ^" + closeTitle + "$ key --window %1 Return") { UseShellExecute = false, RedirectStandardError = true };
                    using (Process xdotool = Process.Start(press))
                    {
                        xdotool.WaitForExit();
                        // |= keeps MessageClosed true once any press succeeded, even if later
                        // searches find nothing.
                        run.MessageClosed |= xdotool.ExitCode == 0;
                    }
                }
            }
            run.ExitCode = program.ExitCode;
            // The program has exited, so Result holds its complete standard output.
            run.Output = output.Result;
        }
        return run;
    }

    private static void AssertWizardLaunched(Run run)
    {
        // Expects the absolute settings path, so a Folder of /build/ requires "License wizard:
        // /settings:/build/Dorletor_LW.xml" in the output.
        Assert.Contains("License wizard: /settings:" + Path.Combine(Folder, LicenseFile), run.Output);
    }

    [Fact]
    public void ReturningUserWithoutLicenseRunsWizardAndRecordsNoLicense()
    {
        // With no registry values, the run must exit 0, start the wizard, record LicenseType 0 and
        // set LastValidated to yesterday in the current culture's short date format.
        string home = NewHome();
        Run run = Start(Folder, home);
        Assert.Equal(0, run.ExitCode);
        AssertWizardLaunched(run);
        Assert.Equal("0", ReadValue(home, ProgramKey, "LicenseType"));
        Assert.Equal(DateTime.Today.AddDays(-1).ToShortDateString(), ReadValue(home, ProgramKey, "LastValidated"));
    }

    [Fact]
    public void FirstRunClearsFlagAndRunsWizard()
    {
        string home = NewHome();
        // A FirstRun of 1 must be reset to 0, while the wizard still runs and LicenseType 0 is
        // recorded.
        WriteValues(home, ProgramKey, "<value name=\"FirstRun\" type=\"int\">1</value>");
        Run run = Start(Folder, home);
        Assert.Equal(0, run.ExitCode);
        AssertWizardLaunched(run);
        Assert.Equal("0", ReadValue(home, ProgramKey, "FirstRun"));
        Assert.Equal("0", ReadValue(home, ProgramKey, "LicenseType"));
    }

    [Fact]
    public void MissingLicenseSettingsFileShowsReasonWithoutWizard()
    {
        string folder = NewHome();
        // Copies every program file except the license settings file, so settings validation
        // fails. The program must then show a message titled Title, which Start closes, and must
        // never report the wizard.
        foreach (string file in Directory.GetFiles(Folder).Where(f => Path.GetFileName(f) != LicenseFile))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }
        Run run = Start(folder, NewHome(), Title);
        Assert.Equal(0, run.ExitCode);
        Assert.True(run.MessageClosed);
        Assert.DoesNotContain("License wizard", run.Output);
    }

    [Fact]
    public void CustomerCheckRemovesKeysOfLicenseThatDoesNotCoverCustomer()
    {
        string home = NewHome();
        // Seeds LicenseType 4, a customer name under the parent key and both library keys. The
        // program must show a message, delete both key values and record LicenseType 0.
        WriteValues(home, ProgramKey, "<value name=\"LicenseType\" type=\"int\">4</value>");
        WriteValues(home, "software/dorletor", "<value name=\"CustomerName\" type=\"string\">Customer A</value>");
        WriteValues(home, LibraryKey, "<value name=\"ActivationKey\" type=\"string\">A-KEY</value><value name=\"ComputerKey\" type=\"string\">C-KEY</value>");
        Run run = Start(Folder, home, Title);
        Assert.Equal(0, run.ExitCode);
        Assert.True(run.MessageClosed);
        Assert.Null(ReadValue(home, LibraryKey, "ActivationKey"));
        Assert.Null(ReadValue(home, LibraryKey, "ComputerKey"));
        Assert.Equal("0", ReadValue(home, ProgramKey, "LicenseType"));
    }

    [Fact]
    public void Simple3DesDecryptsOnlyWithItsKey()
    {
        string cipherText = new Simple3Des("key").EncryptData("secret text");
        Assert.NotEqual("secret text", cipherText);
        Assert.Equal("secret text", new Simple3Des("key").DecryptData(cipherText));
        string other;
        // A wrong key either fails with CryptographicException or yields other text; both count as
        // not decrypting.
        try
        {
            other = new Simple3Des("other key").DecryptData(cipherText);
        }
        catch (CryptographicException)
        {
            other = null;
        }
        Assert.NotEqual("secret text", other);
    }

    [Fact]
    public void ValidatorFailsOnMissingFileEmptyKeyStoreAndRefusedKey()
    {
        bool needsActivation = false;
        string message = string.Empty;
        // The missing settings file fails before any key is read, so needsActivation stays false
        // and the exception message names the file.
        Assert.False(new LicenseValidator(Path.Combine(Folder, "missing.xml")).ValidateLicenseAtStartup(ELicenseBinding.UserDefined, ref needsActivation, ref message));
        Assert.Contains("missing.xml", message);
        Assert.False(needsActivation);

        var validator = new LicenseValidator(Path.Combine(Folder, LicenseFile));
        string error = string.Empty;
        // Runs in the test process, so this uses the runner's own current-user registry. Deleting
        // both keys first makes ReadKeys give empty strings and needsActivation true.
        validator.QlmLicenseObject.DeleteKeysEx(true, true, false, false, ref error);
        message = string.Empty;
        Assert.False(validator.ValidateLicenseAtStartup(ELicenseBinding.UserDefined, ref needsActivation, ref message));
        Assert.True(needsActivation);

        // With keys stored, validation reaches ValidateLicense, which refuses them with a message,
        // and the validator resets needsActivation to false.
        validator.QlmLicenseObject.StoreKeys("A-KEY", "C-KEY");
        try
        {
            Assert.False(validator.ValidateLicenseAtStartup(ELicenseBinding.UserDefined, ref needsActivation, ref message));
            Assert.False(needsActivation);
            Assert.NotEmpty(message);
        }
        finally
        {
            // Deletes the stored keys even when an assertion fails, so none remain in the runner's
            // registry for later runs.
            validator.QlmLicenseObject.DeleteKeysEx(true, true, false, false, ref error);
        }
    }
}
