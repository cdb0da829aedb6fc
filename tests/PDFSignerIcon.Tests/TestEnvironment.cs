using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDF_Signer_Icon.Tests
{
    [CollectionDefinition("store")]
    public class StoreCollection : ICollectionFixture<TestEnvironment>
    {
    }

    /// <summary>
    /// The signing certificate in Mono's personal store and the program's registry key, both put back as they were
    /// when the tests end.
    /// </summary>
    public class TestEnvironment : IDisposable
    {
        public const string SettingsKey = "SOFTWARE\\Renbera PDF Signer Icon";
        static readonly AsymmetricCipherKeyPair Keys = MakeKeys();

        public readonly X509Certificate2 Signer;
        readonly Dictionary<string, object> savedSettings = new Dictionary<string, object>();
        readonly List<X509Certificate2> added = new List<X509Certificate2>();

        public TestEnvironment()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey))
            {
                if (key != null)
                    foreach (string name in key.GetValueNames()) savedSettings[name] = key.GetValue(name);
            }
            Signer = AddCertificate("Jan Zkušební", null, KeyUsage.DigitalSignature | KeyUsage.NonRepudiation, DateTime.Now.AddYears(1), true);
        }

        public void Dispose()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 cert in added) store.Remove(cert);
            store.Close();
            // certmgr keeps the private key in Mono's keypairs folder.
            string modulus = Convert.ToBase64String(((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)Keys.Public).Modulus.ToByteArrayUnsigned());
            foreach (string file in Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "keypairs")))
            {
                if (File.ReadAllText(file).Contains(modulus)) File.Delete(file);
            }
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            if (savedSettings.Count == 0) return;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                foreach (KeyValuePair<string, object> value in savedSettings) key.SetValue(value.Key, value.Value);
            }
        }

        static AsymmetricCipherKeyPair MakeKeys()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys;
            Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters key;
            // Mono's key store cannot sign with a key whose private exponent or CRT values have fewer bytes than a
            // full-length one (the modulus, or half of it), so such keys are drawn again.
            do key = (Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)(keys = generator.GenerateKeyPair()).Private;
            while (key.Exponent.BitLength <= 2040 || key.DP.BitLength <= 1016 || key.DQ.BitLength <= 1016 || key.QInv.BitLength <= 1016);
            return keys;
        }

        /// <summary>
        /// Makes a certificate (self-signed when issuer is null) and adds it to the personal store; withKey puts its
        /// private key there too, through certmgr as the README does.
        /// </summary>
        public X509Certificate2 AddCertificate(string cn, string issuer, int keyUsage, DateTime notAfter, bool withKey)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetSubjectDN(new X509Name("CN=" + cn + ", O=Testy"));
            generator.SetIssuerDN(new X509Name(issuer ?? "CN=" + cn + ", O=Testy"));
            generator.SetNotBefore(notAfter.AddYears(-2));
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(Keys.Public);
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(keyUsage));
            Org.BouncyCastle.X509.X509Certificate cert = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", Keys.Private));
            X509Certificate2 result = new X509Certificate2(cert.GetEncoded());
            if (withKey)
            {
                Pkcs12Store pfx = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).SetUseDerEncoding(true).Build();
                pfx.SetKeyEntry("key", new AsymmetricKeyEntry(Keys.Private), new[] { new X509CertificateEntry(cert) });
                string pfxPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pfx");
                using (FileStream fs = File.Create(pfxPath)) pfx.Save(fs, "heslo".ToCharArray(), new SecureRandom());
                Process certmgr = Process.Start(new ProcessStartInfo("certmgr", "-add -c -p heslo My " + pfxPath) { UseShellExecute = false, RedirectStandardOutput = true });
                certmgr.StandardOutput.ReadToEnd();
                certmgr.WaitForExit();
                File.Delete(pfxPath);
            }
            else
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(result);
                store.Close();
            }
            added.Add(result);
            return result;
        }

        /// <summary>The position of the certificate in the personal store, as Main and the settings keep it.</summary>
        public static int IndexOf(X509Certificate2 cert)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Cast<X509Certificate2>().ToList().FindIndex(c => c.Thumbprint == cert.Thumbprint);
        }

        /// <summary>Starts the settings afresh: the given values, the signing certificate chosen, the rest left to Configuration.</summary>
        public void Settings(params string[] namesAndValues)
        {
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                key.SetValue("CertificateID", IndexOf(Signer).ToString());
                for (int i = 0; i < namesAndValues.Length; i += 2) key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
            }
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pdfsigner-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string MakePdf(string path, int pages)
        {
            Document doc = new Document(PageSize.A4);
            PdfWriter.GetInstance(doc, new FileStream(path, FileMode.Create));
            doc.Open();
            for (int i = 1; i <= pages; i++)
            {
                if (i > 1) doc.NewPage();
                doc.Add(new Paragraph("Strana " + i));
            }
            doc.Close();
            return path;
        }

        /// <summary>Checks the file carries one SHA-256 signature that covers it whole and verifies; returns its field name.</summary>
        public static string AssertSigned(PdfReader reader)
        {
            AcroFields fields = reader.AcroFields;
            string name = Assert.Single(fields.GetSignatureNames());
            Assert.True(fields.SignatureCoversWholeDocument(name));
            PdfPkcs7 signature = fields.VerifySignature(name);
            Assert.True(signature.Verify());
            Assert.Equal("SHA256", signature.GetHashAlgorithm());
            return name;
        }

        public static string LogPath
        {
            get { return Path.Combine(Application.LocalUserAppDataPath, "errorlog.txt"); }
        }

        /// <summary>
        /// Runs body on a new STA thread whose timer answers every dialog: a message box has its text recorded and
        /// is closed; the licence key dialog gets key and OK, or Cancel when key is null. Returns the texts.
        /// </summary>
        public static List<string> RunUi(Action body, string key = null)
        {
            List<string> messages = new List<string>();
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) => AnswerDialogs(messages, key);
                timer.Start();
                try { body(); }
                catch (Exception ex)
                {
                    error = ex;
                    // A window left open by the failure would hold up the tests that follow.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                }
                timer.Stop();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromMinutes(2)), "the window did not close");
            if (error != null) throw new Exception("UI failed", error);
            return messages;
        }

        static void AnswerDialogs(List<string> messages, string key)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form.GetType().Name == "MessageBoxForm")
                {
                    messages.Add((string)form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form));
                    form.Close();
                }
                else if (form is KeyValidation.frmLicense && form.Visible)
                {
                    messages.Add(form.Name);
                    if (key == null) { form.Close(); continue; }
                    form.Controls["txtKey"].Text = key;
                    ((Button)form.Controls["btnOK"]).PerformClick();
                }
            }
        }

        /// <summary>
        /// Starts the program's window with args as Program.Main does; once it is shown and no dialog is open, act
        /// runs on it and the window is closed, unless it closed itself. Returns the texts of the dialogs.
        /// </summary>
        public static List<string> RunMain(string[] args, Action<Main> act = null, string key = null)
        {
            Exception failed = null;
            List<string> messages = RunUi(() =>
            {
                Main main = new Main(args);
                bool shown = false;
                main.Shown += (s, e) => shown = true;
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 150 };
                timer.Tick += (s, e) =>
                {
                    if (!shown || Application.OpenForms.Count > 1) return;
                    timer.Stop();
                    try { if (act != null) act(main); }
                    catch (Exception ex) { failed = ex; }
                    if (!main.IsDisposed) main.Close();
                };
                timer.Start();
                Application.Run(main);
            }, key);
            if (failed != null) throw new Exception("act failed", failed);
            return messages;
        }

        public static T Control<T>(Form form, string name) where T : System.Windows.Forms.Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }
    }
}
