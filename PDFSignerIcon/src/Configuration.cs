/*
 * Keeps the signer's settings as string values under a per-user registry key and mirrors them in
 * public fields. Construction first makes sure the key and every value exist, filling in defaults,
 * then parses the values into the fields, then tries to put a desktop shortcut in place. Callers
 * change the fields and call SaveConfig to write them all back, and LoadConfig reads them again.
 * Separate static helpers add or remove an Explorer context-menu verb for PDF files under
 * HKEY_CLASSES_ROOT.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Reflection;

namespace PDF_Signer_Icon
{
    class Configuration
    {
        public bool configured;
        /// <summary>
        /// Stored as a decimal string and read back with Int32.Parse, so a non-numeric registry
        /// value makes LoadConfig throw.
        /// </summary>
        public int certID;
        public bool createbackup;
        public bool visiblesign;
        public bool signfirstpage;
        public int signposition;
        /// <summary>
        /// Written and parsed like the other integers, and set to 0 when the registry value is
        /// missing.
        /// </summary>
        public int signposX;
        public int signposY;
        public bool signBackground;
        public string reason;
        public string contact;
        public string location;
        /// <summary>
        /// Not kept in the registry: LoadConfig fills it from the executing assembly, and
        /// SaveConfig never writes it.
        /// </summary>
        public string version;
        public string authorisation;

        public Configuration()
        {
            this.TestConfig();
            // Runs after TestConfig, so every value the parser reads is already present.
            this.LoadConfig();
            this.appShortcutToDesktop("PDF Signer");
        }

        public void LoadConfig()
        {
            // Any missing value is filled in first. Without this step, GetValue would return null
            // for an absent name and ToString would throw NullReferenceException.
            this.TestConfig();
            // Opened read-only. OpenSubKey returns null when the key is absent, and TestConfig has
            // just created it in that case.
            RegistryKey renberaSubkey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Renbera PDF Signer Icon");
            // Booleans are stored as the True/False text produced by Boolean.ToString.
            // Boolean.Parse accepts this text in any letter case, and any other text throws
            // FormatException.
            this.configured = Boolean.Parse(renberaSubkey.GetValue("Configured").ToString());
            this.reason = renberaSubkey.GetValue("Reason").ToString();
            this.contact = renberaSubkey.GetValue("Contact").ToString();
            this.location = renberaSubkey.GetValue("Location").ToString();
            this.certID = Int32.Parse(renberaSubkey.GetValue("CertificateID").ToString());
            this.createbackup = Boolean.Parse(renberaSubkey.GetValue("CreateBackup").ToString());
            this.visiblesign = Boolean.Parse(renberaSubkey.GetValue("VisibleSign").ToString());
            this.signfirstpage = Boolean.Parse(renberaSubkey.GetValue("SignFirstPage").ToString());
            this.signposition = Int32.Parse(renberaSubkey.GetValue("Signposition").ToString());
            this.signposX = Int32.Parse(renberaSubkey.GetValue("SignposX").ToString());
            this.signposY = Int32.Parse(renberaSubkey.GetValue("SignposY").ToString());
            this.signBackground = Boolean.Parse(renberaSubkey.GetValue("SignBackground").ToString());
            renberaSubkey.Close();

            Assembly thisApp = Assembly.GetExecutingAssembly();
            // Four-part assembly version, for example 1.2.0.0.
            this.version = thisApp.GetName().Version.ToString();
            // Fixed text, not read from or written to the registry.
            this.authorisation = "Renbera s.r.o.";

        }

        /// <summary>
        /// Makes sure the key exists and holds every value, without overwriting values that are
        /// already present.
        /// </summary>
        private void TestConfig()
        {
            // Opened writable, because missing values are added in place.
            RegistryKey renberaSubkey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Renbera PDF Signer Icon", true);
            // Key missing: set defaults in the fields, create the key, and write every field
            // through SaveConfig. Fields not assigned here (position, coordinates, background)
            // keep their type defaults of 0 and false, so the stored values match those of the
            // else branch.
            if (renberaSubkey == null)
            {
                //basic configutration
                this.configured = false;
                this.certID = 0;
                this.reason = "";
                this.contact = "";
                this.location = "";
                this.createbackup = true;
                this.visiblesign = false;
                this.signfirstpage = true;
                // The key must exist before SaveConfig runs, because SaveConfig reopens it with
                // OpenSubKey and would get null otherwise. The handle returned here is closed at
                // once.
                Registry.CurrentUser.CreateSubKey("SOFTWARE\\Renbera PDF Signer Icon").Close();
                this.SaveConfig();
            }
            else
            {
                // Each value is written only when it is absent, so settings the user already saved
                // survive. Every default is stored as a string.
                if (renberaSubkey.GetValue("Configured") == null)
                {
                    renberaSubkey.SetValue("Configured", "False");
                }

                if (renberaSubkey.GetValue("Reason") == null)
                {
                    renberaSubkey.SetValue("Reason", "");
                }

                if (renberaSubkey.GetValue("Contact") == null)
                {
                    renberaSubkey.SetValue("Contact", "");
                }

                if (renberaSubkey.GetValue("Location") == null)
                {
                    renberaSubkey.SetValue("Location", "");
                }

                if (renberaSubkey.GetValue("CertificateID") == null)
                {
                    renberaSubkey.SetValue("CertificateID", "0");
                }

                if (renberaSubkey.GetValue("CreateBackup") == null)
                {
                    renberaSubkey.SetValue("CreateBackup", "True");
                }

                if (renberaSubkey.GetValue("VisibleSign") == null)
                {
                    renberaSubkey.SetValue("VisibleSign", "False");
                }

                if (renberaSubkey.GetValue("SignFirstPage") == null)
                {
                    renberaSubkey.SetValue("SignFirstPage", "True");
                }
                
                if (renberaSubkey.GetValue("Signposition") == null)
                {
                    renberaSubkey.SetValue("Signposition", "0");
                }

                if (renberaSubkey.GetValue("SignposX") == null)
                {
                    renberaSubkey.SetValue("SignposX", "0");
                }

                if (renberaSubkey.GetValue("SignposY") == null)
                {
                    renberaSubkey.SetValue("SignposY", "0");
                }

                if (renberaSubkey.GetValue("SignBackground") == null)
                {
                    renberaSubkey.SetValue("SignBackground", "False");
                }
                // Closed only on this branch, because on the other branch the opened handle was
                // null.
                renberaSubkey.Close();
            }
        }

        /// <summary>
        /// Overwrites every stored value with the current fields, converted to strings. The key
        /// must already exist (TestConfig ensures it). A null reason, contact or location would
        /// make SetValue throw ArgumentNullException.
        /// </summary>
        public void SaveConfig()
        {
            RegistryKey renberaSubkey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Renbera PDF Signer Icon", true);
            renberaSubkey.SetValue("Configured", this.configured.ToString());
            renberaSubkey.SetValue("Reason", this.reason);
            renberaSubkey.SetValue("Contact", this.contact);
            renberaSubkey.SetValue("Location", this.location);
            renberaSubkey.SetValue("CertificateID", this.certID.ToString());
            renberaSubkey.SetValue("CreateBackup", this.createbackup.ToString());
            renberaSubkey.SetValue("VisibleSign", this.visiblesign.ToString());
            renberaSubkey.SetValue("SignFirstPage", this.signfirstpage.ToString());
            renberaSubkey.SetValue("Signposition", this.signposition.ToString());
            renberaSubkey.SetValue("SignposX", this.signposX.ToString());
            renberaSubkey.SetValue("SignposY", this.signposY.ToString());
            renberaSubkey.SetValue("SignBackground", this.signBackground.ToString());
            renberaSubkey.Close();
        }

        /// <summary>
        /// Any failure while updating the shortcut is swallowed, so the constructor still
        /// completes.
        /// </summary>
        private void appShortcutToDesktop(string linkName)
        {
            try
            {
                // Full path of the running assembly file, passed as the shortcut target.
                string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                Link.Update(Environment.SpecialFolder.Desktop, exePath, linkName, true);
            }
            catch (Exception)
            {

            }
        }

        /* For adding right click menu possibility */
        public void addRightClickMenu()
        {
            // Writing under HKEY_CLASSES_ROOT can fail without administrative rights. The catch
            // turns that failure into a message box instead of an exception.
            try
            {
                // Both the executable path and %L are quoted. Explorer replaces %L with the
                // clicked file's long path, so a path with spaces arrives as one argument, e.g.
                // "C:\Apps\Signer.exe" "C:\Docs\a b.pdf".
                string menuCommand = string.Format("\"{0}\" \"%L\"", Application.ExecutablePath);
                // The verb is registered under both the AcroExch.Document.7 ProgID and the .pdf
                // extension, so it appears whichever of the two the shell uses for the file.
                Register("AcroExch.Document.7", "Elektronicky podepsat", "Elektronicky podepsat", menuCommand);
                Register(".pdf", "Elektronicky podepsat", "Elektronicky podepsat", menuCommand);
            }
            catch (Exception)
            {
                MessageBox.Show("Nepodařilo se nastavit podepisování pravým kliknutím myši na soubor. Pravděpodobně nemáte administrátorská práva k tomuto počítači.");
            }
        }

        public static void Register(string fileType, string shellKeyName, string menuText, string menuCommand)
        {
            // Example: fileType .pdf and shellKeyName X give .pdf\shell\X. That key's default
            // value is the menu caption, and its command subkey's default value is the command
            // line.
            string regPath = string.Format("{0}\\shell\\{1}", fileType, shellKeyName);
            // CreateSubKey opens the key if it already exists, so calling Register twice only
            // overwrites the two values.
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(regPath))
            {
                // A null name sets the key's default value, which is where the shell reads the
                // caption.
                key.SetValue(null, menuText);
            }
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(string.Format("{0}\\command", regPath)))
            {
                key.SetValue(null, menuCommand);
            }
        }

        public static void Unregister(string fileType, string shellKeyName)
        {
            string regPath = string.Format("{0}\\shell\\{1}", fileType, shellKeyName);
            // Removes the verb key together with its command subkey. DeleteSubKeyTree throws
            // ArgumentException when the key does not exist, so unregistering twice fails.
            Registry.ClassesRoot.DeleteSubKeyTree(regPath);
        }
    }
}
