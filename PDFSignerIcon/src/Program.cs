/*
 * Entry point: turns on visual styles and runs the Main form, passing it the command-line
 * arguments, until the form closes.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PDF_Signer_Icon
{
    static class Program
    {
        /// <summary>
        /// Hlavní vstupní bod aplikace.
        /// </summary>        
        [STAThread]
              
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Must be called before the first window is created, otherwise it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Main(args));                        
        }
    }
}
