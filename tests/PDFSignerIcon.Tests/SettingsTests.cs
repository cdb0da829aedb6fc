/*
 * Checks that the main window creates default settings in the current user's registry on first
 * run, saves edits when it closes and shows them again on the next start. It also checks the .pdf
 * shell verb and the desktop shortcut it registers, and how the certificate labels react to key
 * usage, issuer and expiry. Registry values are read back as strings through Setting, and
 * certificates are located by their position in the current user's personal store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;
using KeyUsage = Org.BouncyCastle.Asn1.X509.KeyUsage;

namespace PDF_Signer_Icon.Tests
{
    [Collection("store")]
    public class SettingsTests
    {
        readonly TestEnvironment env;

        public SettingsTests(TestEnvironment env)
        {
            this.env = env;
        }

        /// <summary>
        /// Reads one named value under the program's settings key and casts it to string, because
        /// the expected values below are all compared as text.
        /// </summary>
        static string Setting(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TestEnvironment.SettingsKey))
            {
                return (string)key.GetValue(name);
            }
        }

        [Fact]
        public void SettingsAreCreatedEditedSavedOnCloseAndShownAgain()
        {
            // Removes the whole settings key so the next run starts as a first run; passing false
            // means no error is raised when the key does not exist.
            Registry.CurrentUser.DeleteSubKeyTree(TestEnvironment.SettingsKey, false);
            // The shortcut is deleted first, so finding it later proves that this run created it.
            // The Desktop folder is created in case the test profile lacks one.
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "PDF Signer.url");
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
            File.Delete(shortcut);
            // The position of the signing certificate in the store, which the test expects to
            // match its index in the certificate combo box.
            int signer = TestEnvironment.IndexOf(env.Signer);
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            string[] defaults = null;
            int listed = 0;
            string expiry = null;

            TestEnvironment.RunMain(new string[0], main =>
            {
                // Read inside the callback, after the window has written its first-run defaults
                // but before any control is changed.
                defaults = new[] { "Configured", "CreateBackup", "VisibleSign", "SignFirstPage", "Signposition", "SignBackground" }.Select(Setting).ToArray();
                ComboBox list = TestEnvironment.Control<ComboBox>(main, "listCertificates");
                listed = list.Items.Count;
                // Selecting a certificate is what fills the expiry label that is read next.
                list.SelectedIndex = signer;
                expiry = TestEnvironment.Control<Label>(main, "lblPlatnost").Text;
                TestEnvironment.Control<TextBox>(main, "tbReason").Text = "Schváleno";
                TestEnvironment.Control<TextBox>(main, "tbLocation").Text = "Praha";
                TestEnvironment.Control<CheckBox>(main, "chkBackup").Checked = false;
                TestEnvironment.Control<CheckBox>(main, "chkVisibleSign").Checked = true;
                TestEnvironment.Control<RadioButton>(main, "rbPageLast").Checked = true;
                TestEnvironment.Control<RadioButton>(main, "rbCustomPosition").Checked = true;
                TestEnvironment.Control<TextBox>(main, "tbPosX").Text = "120";
                TestEnvironment.Control<TextBox>(main, "tbPosY").Text = "300";
                TestEnvironment.Control<CheckBox>(main, "chkSignBackground").Checked = true;
            });

            // On first run, Signposition is "0" and CreateBackup and SignFirstPage are "True".
            Assert.Equal(new[] { "False", "True", "False", "True", "0", "False" }, defaults);
            Assert.Equal(store.Certificates.Count, listed);
            // Accepts either 364 or 365 days, so the result does not depend on the exact time left
            // until the signer's expiry.
            Assert.Matches(@" \(vyprší za 36[45] dní\)$", expiry);
            // After the window closes, the stored values match the edits: the last page is saved
            // as SignFirstPage "False" and the custom position as Signposition "4".
            Assert.Equal(new[] { "True", signer.ToString(), "Schváleno", "Praha", "False", "True", "False", "4", "120", "300", "True" },
                new[] { "Configured", "CertificateID", "Reason", "Location", "CreateBackup", "VisibleSign", "SignFirstPage", "Signposition", "SignposX", "SignposY", "SignBackground" }.Select(Setting));
            // The shell verb's command must end with the quoted %L placeholder, which the shell
            // replaces with the file's long path.
            using (RegistryKey menu = Registry.ClassesRoot.OpenSubKey(".pdf\\shell\\Elektronicky podepsat\\command"))
            {
                Assert.EndsWith("\" \"%L\"", (string)menu.GetValue(null));
            }
            // The shortcut is a .url file that points to the program's assembly as a file URI.
            Assert.Contains("URL=" + new Uri(typeof(Main).Assembly.Location).AbsoluteUri, File.ReadAllText(shortcut));

            string[] shown = null;
            // A second start reads every control back, which shows the settings are reloaded from
            // the registry and not only kept in memory.
            TestEnvironment.RunMain(new string[0], main => shown = new[]
            {
                TestEnvironment.Control<TextBox>(main, "tbReason").Text,
                TestEnvironment.Control<TextBox>(main, "tbLocation").Text,
                TestEnvironment.Control<CheckBox>(main, "chkBackup").Checked.ToString(),
                TestEnvironment.Control<CheckBox>(main, "chkVisibleSign").Checked.ToString(),
                TestEnvironment.Control<RadioButton>(main, "rbPageLast").Checked.ToString(),
                TestEnvironment.Control<RadioButton>(main, "rbCustomPosition").Checked.ToString(),
                TestEnvironment.Control<TextBox>(main, "tbPosX").Text,
                TestEnvironment.Control<TextBox>(main, "tbPosY").Text,
                TestEnvironment.Control<CheckBox>(main, "chkSignBackground").Checked.ToString(),
                TestEnvironment.Control<ComboBox>(main, "listCertificates").SelectedIndex.ToString(),
            });
            Assert.Equal(new[] { "Schváleno", "Praha", "False", "True", "True", "True", "120", "300", "True", signer.ToString() }, shown);
        }

        [Fact]
        public void CertificateKindAndExpiryFollowKeyUsageIssuerAndDate()
        {
            // Adds four certificates: one without a signing key usage, one expired, one from an
            // unknown issuer that expires in 10 days, and one with a qualified CA issuer name and
            // non-repudiation.
            X509Certificate2[] certs =
            {
                env.AddCertificate("Bez podpisu", null, KeyUsage.KeyEncipherment, DateTime.Now.AddYears(1), false),
                env.AddCertificate("Prošlý", null, KeyUsage.DigitalSignature, DateTime.Now.AddDays(-1), false),
                env.AddCertificate("Brzy", "CN=Neznámá CA", KeyUsage.DigitalSignature, DateTime.Now.AddDays(10), false),
                env.AddCertificate("Kvalifikovaný", "CN=PostSignum Qualified CA 2, O=Česká pošta", KeyUsage.NonRepudiation | KeyUsage.DigitalSignature, DateTime.Now.AddYears(1), false),
            };
            env.Settings();
            List<string> seen = new List<string>();

            List<string> messages = TestEnvironment.RunMain(new string[0], main =>
            {
                foreach (X509Certificate2 cert in certs)
                {
                    TestEnvironment.Control<ComboBox>(main, "listCertificates").SelectedIndex = TestEnvironment.IndexOf(cert);
                    // Records the kind label together with the colour name of the expiry label for
                    // each selection.
                    seen.Add(TestEnvironment.Control<Label>(main, "lblDruh").Text + " " + TestEnvironment.Control<Label>(main, "lblPlatnost").ForeColor.Name);
                }
            });

            // The colours follow expiry: an expired certificate is Red, one with 10 days left is
            // Blue, and the others are Green. Only the qualified issuer makes a certificate count
            // as qualified.
            Assert.Equal(new[]
            {
                "Není určený k podpisu. Green",
                "Určený k podpisu. Není kvalifikovaný. Red",
                "Určený k podpisu. Není kvalifikovaný. Blue",
                "Určený k podpisu. Kvalifikovaný. Green",
            }, seen);
            // The expiry warning must appear exactly once, for the one expired certificate.
            Assert.Equal(1, messages.Count(m => m == "Platnost vybraného podpisového certifikátu vypršela."));
        }
    }
}
