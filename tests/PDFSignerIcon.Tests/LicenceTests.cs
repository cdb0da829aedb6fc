/*
 * Checks the licence rules end to end: the trial status and failed key update in the main window,
 * an expired trial blocking signing, missing or damaged licence files, and the dated error log.
 * TestEnvironment starts the program, finds controls by name and returns the texts the program
 * showed. These tests change shared files and settings and restore them afterwards, so they must
 * not run alongside the other test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace PDF_Signer_Icon.Tests
{
    /// <summary>
    /// All classes in the "store" collection share one TestEnvironment instance, and xUnit runs
    /// them one after another, never in parallel.
    /// </summary>
    [Collection("store")]
    public class LicenceTests
    {
        readonly TestEnvironment env;

        public LicenceTests(TestEnvironment env)
        {
            this.env = env;
        }

        [Fact]
        public void TrialLetsTheProgramRunAndAWrongKeyIsRefused()
        {
            env.Settings();
            string trial = null, update = null;

            // Starts the program with no file arguments and runs the callback on its main window.
            // The returned list holds the texts it showed, and the test expects it to include
            // frmUpdateLicense after the update button is clicked.
            List<string> messages = TestEnvironment.RunMain(new string[0], main =>
            {
                TextBox status = TestEnvironment.Control<TextBox>(main, "tbStatus");
                trial = status.Text;
                // The status is read before and after the click, so the test captures both the
                // trial text and the failure text that replaces it.
                TestEnvironment.Control<Button>(main, "btnKeyUpdate").PerformClick();
                update = status.Text;
            }, "ABCDEFGHIJKLMNOPQR");

            // The day count is matched with \d+, because it depends on when the trial file was
            // created.
            Assert.Matches(@"^Testovací 30-denní licence \(zbývá \d+ dní\)\.$", trial);
            Assert.Contains("frmUpdateLicense", messages);
            Assert.Equal("Aktualizace licence neúspěšná !!", update);
        }

        [Fact]
        public void ExpiredTrialStopsSigningBeforeAnyFileIsTouched()
        {
            env.Settings();
            string trialFile = Path.Combine(Application.CommonAppDataPath, "config.dat");
            // Called before the file's creation time is read, and the finally block later writes
            // that time back as the last-write time.
            KeyValidator.Test30TrialValid();
            DateTime created = new FileInfo(trialFile).CreationTime;
            string dir = TestEnvironment.NewFolder();
            string pdf = TestEnvironment.MakePdf(Path.Combine(dir, "smlouva.pdf"), 1);
            byte[] original = File.ReadAllBytes(pdf);
            List<string> messages;

            try
            {
                // Moves the last-write time 31 days back, so the trial appears older than its 30
                // days while signing runs.
                File.SetLastWriteTime(trialFile, DateTime.Now.AddDays(-31));
                messages = TestEnvironment.RunMain(new[] { pdf });
            }
            finally
            {
                File.SetLastWriteTime(trialFile, created);
            }

            Assert.Contains("Neplatná licence.", messages);
            Assert.Contains("frmUpdateLicense", messages);
            // Signing must stop before any write, so the bytes must be unchanged and no .bak or
            // temporary file may appear beside the PDF.
            Assert.Equal(original, File.ReadAllBytes(pdf));
            Assert.Equal(new[] { pdf }, Directory.GetFiles(dir));
        }

        [Fact]
        public void MissingOrCorruptedLicenceFileIsRefused()
        {
            TextBox status = new TextBox();
            // No licence file exists here, so the first expected text is the invalid-key message.
            List<string> missing = TestEnvironment.RunUi(() => KeyValidator.ValidateKey(status));
            string licence = KeyValidation.Validator.FilePath;
            // Writes well-formed Base64 of short plain text, and the test expects the
            // corrupted-key message for it.
            File.WriteAllText(licence, Convert.ToBase64String(Encoding.ASCII.GetBytes("poskozeny")));
            List<string> corrupted;

            try
            {
                corrupted = TestEnvironment.RunUi(() => KeyValidator.ValidateKey(status));
            }
            finally
            {
                // The damaged licence is deleted in finally, so a failed assertion cannot leave it
                // behind for later tests.
                File.Delete(licence);
            }

            Assert.Equal(new[] { "Invalid License Key." }, missing);
            Assert.Equal(new[] { "License key is corrupted. Please contact your vendor." }, corrupted);
            // After both failures, the status box still shows the trial text.
            Assert.StartsWith("Testovací 30-denní licence", status.Text);
        }

        [Fact]
        public void ErrorlogAppendsDatedLines()
        {
            // The GUIDs make each line unique in a log that other tests also append to.
            string first = "první " + Guid.NewGuid(), second = "druhý " + Guid.NewGuid();

            Errorlog.Log(first);
            Errorlog.Log(second);

            // Only the last two lines are compared, because earlier runs leave their own entries
            // in the log.
            string[] lines = File.ReadAllLines(TestEnvironment.LogPath).Reverse().Take(2).Reverse().ToArray();
            // Each line is expected as the date and time, to the second, followed by one space and
            // the message.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d " + first + "$", lines[0]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d " + second + "$", lines[1]);
        }
    }
}
