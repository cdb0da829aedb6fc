using System;
using System.IO;

namespace PDF_Signer_Icon
{
    class Link
    {
        /// <summary>
        /// Creates (create true) or removes the shortcut linkName in the special folder. The shortcut is a plain
        /// Internet shortcut file (.url) pointing at the target, which needs no COM.
        /// </summary>
        public static void Update(Environment.SpecialFolder folder, string target, string linkName, bool create)
        {
            string linkPath = Path.Combine(Environment.GetFolderPath(folder), linkName + ".url");
            if (create)
            {
                File.WriteAllText(linkPath, "[InternetShortcut]\r\nURL=" + new Uri(target).AbsoluteUri + "\r\n");
            }
            else if (File.Exists(linkPath))
            {
                File.Delete(linkPath);
            }
        }
    }
}
