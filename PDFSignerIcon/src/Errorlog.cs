using System;
using System.IO;
using System.Windows.Forms;

namespace PDF_Signer_Icon
{
    class Errorlog
    {
        /// <summary>
        /// Appends one dated line to errorlog.txt in the user's application data folder of the program.
        /// </summary>
        public static void Log(string message)
        {
            string logPath = Path.Combine(Application.LocalUserAppDataPath, "errorlog.txt");
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
