/*
 * Decides whether the application may run. It combines a license check through the static
 * Validator with a 30-day trial, counted from the creation time of a marker file in common
 * application data. Results go into a TextBox supplied by the caller, and failures also raise
 * message boxes and log entries. ValidateKey and UpdateKey both point Validator at the same
 * license file path before calling it.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using KeyValidation;
namespace PDF_Signer_Icon
{
    class KeyValidator
    {
        /// <summary>
        /// Validate a current license key of the application.
        /// </summary>
        public static bool ValidateKey(TextBox tbResult)
        {            
            // The file name combines a fixed prefix, Application.ProductName and a fixed
            // extension, and UpdateKey builds the identical path.
            Validator.FilePath = LicencePath() + @"\BKLicense_" + Application.ProductName + ".bklic";           
            Validator.iExpMessageDays = 3;
            Validator.goSmoothWithTrial = true; 
            Validator.LKey = "YOUR_LICENSE_KEY";
            Validator.ProductName = "renbera001pdfs";
            Validator.handelExpiration = false;
            // When the key check fails, a trial still within its 30 days lets the program run
            // anyway.
            if (!Validator.ValidateLicenseKey())
            {
                // Test30TrialValid creates the marker file on its first call. A first run without
                // a valid key therefore starts the trial and succeeds.
                if (Test30TrialValid())
                {
                    tbResult.Text = "Testovací 30-denní licence (zbývá " + DaysToEndTrial() + " dní).";
                    return true;
                }
                MessageBox.Show("Vypršela Vám licence.  Navštivte www.vendor.example/objednat a zakupte si za zvýhodněnou cenu časově neomezenou licenci pro Váš PDF Signer či nás kontaktujte na helpdesk@vendor.example .", "PDF Signer Icon", MessageBoxButtons.OK);
                Errorlog.Log("Licence expired 1");
                return false;
            }

            // The trial check comes before the expiry check. During the first 30 days the trial
            // text is shown even when the key is valid.
            if (Test30TrialValid())
            {
                tbResult.Text = "Testovací 30-denní licence (zbývá " + DaysToEndTrial() + " dní).";
                return true;
            }
            
            DateTime expire = Validator.dateExpired;
            // The comparison is strict: a license whose expiry date is today counts as expired.
            if (expire > DateTime.Today)
            {
                tbResult.Text = "Licence vyprší: " + expire.ToShortDateString();
                return true;
            }
            else 
            {               
                MessageBox.Show("Vaše licence vypršela, kontaktujte dodavatele aplikace.", "PDF Signer Icon", MessageBoxButtons.OK);
                tbResult.Text = "Licence vypršela.";
                Errorlog.Log("Licence expired 2");
                return false;
            }
        }

        public static bool UpdateKey(TextBox tbResult)
        {                       
            // Exceptions from the update are caught, their message is shown in the TextBox, and
            // the method returns false.
            try
            {
                Validator.FilePath = LicencePath() + @"\BKLicense_" + Application.ProductName + ".bklic";
                if (Validator.UpdateLicenseKey())
                {
                    tbResult.Text = "Aktualizace licence úspěšná. (Do: " + Validator.dateExpired.ToShortDateString() + ")";
                    Errorlog.Log("Aktualizace licence úspěšná. (Do: " + Validator.dateExpired.ToShortDateString() + ")");
                    return true;
                }
                else
                {
                    tbResult.Text = "Aktualizace licence neúspěšná !!";
                    Errorlog.Log("Aktualizace licence neúspěšná !!");
                    return false;
                }
            }
            catch (Exception err)
            {
                tbResult.Text = err.Message;
                return false;
            }

        }

        public static bool Test30TrialValid()
        {
            string xmlpath = Application.CommonAppDataPath + "\\config.dat";
            FileInfo fi = new FileInfo(xmlpath);
            if (fi.Exists)
            {
                // The trial starts at the marker file's creation time and stays valid until 30
                // days after it.
                DateTime fcreate = fi.CreationTime.AddDays(30);
                if (DateTime.Now > fcreate)
                {
                    return false;
                }
                return true;
            }
            else
            {
                // No marker file yet: create it now, which starts the trial. Its content is just
                // the UTF-8 bytes of its own path, and only its creation time is ever read.
                FileStream fs = fi.Create();
                UTF8Encoding uencode = new UTF8Encoding();
                byte[] bt = uencode.GetBytes(xmlpath);
                fs.Write(bt, 0, bt.Length);
                fs.Close();
                return true;
            }
        }

        public static string DaysToEndTrial()
        {
            string xmlpath = Application.CommonAppDataPath + "\\config.dat";
            FileInfo fi = new FileInfo(xmlpath);
            if (fi.Exists)
            {
                DateTime fcreate = fi.CreationTime.AddDays(30);
                TimeSpan ts = (fcreate - DateTime.Now);
                double dd = ts.TotalDays;
                // Math.Round rounds halves to even: 12.4 remaining days gives 12, 12.5 gives 12,
                // and 13.5 gives 14. After the trial ends the result is negative.
                dd = Math.Round(dd);
                return dd.ToString();
            }
            // An empty string is returned when the marker file does not exist.
            return "";
        }

        public static string LicencePath()
        {
            // Application.LocalUserAppDataPath ends in company, product and version folders.
            // Taking Parent drops the version level, so the license path stays the same across
            // versions.
            DirectoryInfo userAppDataPath = new DirectoryInfo(Application.LocalUserAppDataPath);
            DirectoryInfo licPath = userAppDataPath.Parent;
            return licPath.FullName;
        }
    }
}
