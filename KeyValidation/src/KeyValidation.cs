/*
 * Generates and checks hardware-bound license keys, and stores an accepted key in a Base64 file
 * under the common application data folder. A key starts from a 12-hex-digit reference number. Its
 * digits are rewritten, then the expiry date is woven in (and, in the V2 form, a device type and
 * an item count). Random filler digits are added, all at positions chosen by the reference value
 * modulo 5, then 3, then 2. Validation runs the other way: KeyValue and deHex strip the filler,
 * GetExpiryDate recovers the date, Generate_Key rebuilds a key for that date, and CompareKey
 * matches the two. ValidateLicenseKey ties this together by deriving the reference number from two
 * type characters in the key, the machine's identity and ProductName, so the static settings must
 * be in place before it is called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.VisualBasic;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Management;

namespace KeyValidation
{
    /// <summary>
    /// All key logic is static, so the static properties act as process-wide state shared between
    /// ValidateLicenseKey, UpdateLicenseKey and the helpers they call.
    /// </summary>
    public class Validator
    {
        /// <summary>
        /// Plain instance properties with backing fields; no static method here creates an instance
        /// or reads them.
        /// </summary>
        private string _RefNumber;
        public string RefNumber
        {
            get { return _RefNumber; }
            set { _RefNumber = value; }
        }

        private string _Key;
        public string Key
        {
            get { return _Key; }
            set { _Key = value; }
        }

        private bool _NeverExp;
        public bool NeverExp
        {
            get { return _NeverExp; }
            set { _NeverExp = value; }
        }

        private DateTime _ExpDate;
        public DateTime ExpDate
        {
            get { return _ExpDate; }
            set { _ExpDate = value; }
        }

        public string CustomData { get; set; }

        /// <summary>
        /// Set by the static constructor; ValidateLicenseKey and UpdateBKLicenseKey read this file
        /// and InstallLicense overwrites it.
        /// </summary>
        [Description("License key installation path.")]
        public static string FilePath { get; set; }
        /// <summary>
        /// Joins the reference number, key and product name in the license file and splits them
        /// again, so none of those fields may contain this text or they would split into extra
        /// parts.
        /// </summary>
        public static string seperator { get; set; }
        /// <summary>
        /// ValidateLicenseKey and UpdateLicenseKey read this after their dialogs close and return
        /// false when it is an empty string.
        /// </summary>
        [Description("License key.")]
        public static string LKey { get; set; }
        /// <summary>
        /// Written by IsValidKey as a side effect, holding the date recovered from the last key it
        /// checked.
        /// </summary>
        [Description("License key expiration date.")]
        public static DateTime dateExpired { get; set; }
        /// <summary>
        /// With the default of 15, a key expiring 10 days from today shows the coming-expiry
        /// warning but still passes, while one expiring in 20 days passes silently.
        /// </summary>
        [Description("No of days before which to notify user about License expiration.")]
        public static int iExpMessageDays { get; set; }
        /// <summary>
        /// When false, IsValidKey accepts a matching key whatever its expiry date and shows no
        /// expiry messages.
        /// </summary>
        [Description("License key installation path.")]
        public static bool handelExpiration { get; set; }
        /// <summary>
        /// When true and no license file exists, ValidateLicenseKey skips the license dialog and
        /// checks whatever LKey already holds.
        /// </summary>
        [Description("To suppress License key validation for Trial Mode.")]
        public static bool goSmoothWithTrial { get; set; }
        /// <summary>
        /// Caption for the message boxes in IsValidKey and ValidateLicenseKey; the two in
        /// UpdateBKLicenseKey use the default caption.
        /// </summary>
        public static string msgWindowTitle { get; set; }
        /// <summary>
        /// Feeds GetRefNoBKLicenseKey, so the same name must be in place when a key is installed
        /// and when it is checked; ValidateLicenseKey and UpdateBKLicenseKey overwrite it with the
        /// name stored in the file.
        /// </summary>
        public static string ProductName { get; set;}

        /// <summary>
        /// Runs once before any static member is used and sets defaults; callers change them
        /// afterwards but before calling ValidateLicenseKey.
        /// </summary>
        static Validator()
        {
            // The file name follows the running process name, so each executable keeps its own
            // license file, named after the process with the .bklic extension.
            FilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" +
                    Process.GetCurrentProcess().ProcessName + ".bklic";
            seperator = "v$v";
            iExpMessageDays = 15;
            handelExpiration = true;
            msgWindowTitle = "Message";
            goSmoothWithTrial = false;
            ProductName = "";
        }
 private enum DeviceType
        {
            Handheld = 1, CSLFixedReader = 2
        }

        /// <summary>
        /// This method will convert a string into 12 digit of fixed type Hex value length.
        /// </summary>
        /// <param name="KeyStr">String Value.</param>
        /// <returns>Hex Value of string</returns>
        private static string ConvertToMacFormat(string KeyStr)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(12);
            // Dashes are dropped first, so a MAC address written as 00-1A-2B-3C-4D-5E comes back
            // unchanged as 001A2B3C4D5E.
            KeyStr = KeyStr.Replace("-", "");
            if (KeyStr.Length == 12)
            {
                return KeyStr;
            }
            else
            {
                // Any other length is normalized to 22 characters: shorter input is zero-padded on
                // the left and longer input keeps only its last 22 characters.
                KeyStr = KeyStr.PadLeft(22, '0');
                KeyStr = KeyStr.Substring(KeyStr.Length - 22);
                
                string one = "";
                string two = "";
                string three  = "";
                string four = "";
                string five = "";

                // Twelve characters are picked from positions 3-7, 10-11, 14-15, 18-19 and 21. For
                // 0123456789 the padded text is twelve zeros followed by the digits, giving 00000
                // + 00 + 23 + 67 + 9 = 000000023679.
                one = KeyStr.Substring(0, 8);
                one = one.Substring(3);

                two = KeyStr.Substring(8, 4);
                two = two.Substring(2);

                three = KeyStr.Substring(12, 4);
                three = three.Substring(2);

                four = KeyStr.Substring(16, 4);
                four = four.Substring(2);

                five = KeyStr.Substring(20,2);
                five = five.Substring(1);

                sb.Append(one);
                sb.Append(two);
                sb.Append(three);
                sb.Append(four);
                sb.Append(five);
            }
            // Both branches yield exactly 12 characters, but nothing checks that they are hex
            // digits, so callers that parse the result as hex throw on any other character.
            return sb.ToString();
        }

        /// <summary>
        /// Builds the 20-character key for a 12-digit reference number and an expiry date. The
        /// twelve digits are rewritten in three groups, five date digits are woven in and three
        /// random digits added, all at positions chosen by the reference value. IsValidKey calls it
        /// to rebuild a key for comparison; that works because CompareKey strips the random digits
        /// first.
        /// </summary>
        private static string Generate_Key(string RefNumber, bool NeverExp, DateTime ExpDate)
        {
            try
            {
                // Exactly 12 characters are required because the rewrite indexes up to position 11
                // and every insert position assumes that starting length.
                if(RefNumber.Length != 12)
                {
                    throw new System.ApplicationException("Invalid Reference Number.");
                }
                // A fresh Random per call; its three digits are the only part of the key that
                // differs between two calls with the same inputs.
                Random random = new Random();

                string S1 = RefNumber;
                char[] charS1 = S1.ToCharArray();
                string str1 = "", str2 = "", str3 = "", str4 = "";
                // Group one moves digits 0-2 by +1 when digit 2 is even and by -1 when it is odd,
                // keeping only the last decimal digit of each absolute result. With digit 2 = A
                // (10, even): 0 becomes 1, F becomes 16 and so 6, and A becomes 11 and so 1.
                if ((long.Parse(charS1[2].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[0].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 1));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[1].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 1));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[2].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 1));

                    // These positions now hold decimal digits; position 3 is never rewritten and
                    // keeps its original character.
                    charS1[0] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[1] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[2] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                }
                else
                {
                    // Math.Abs turns 0 - 1 into 1, so in the odd case both 0 and 2 map to 1.
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[0].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 1));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[1].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 1));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[2].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 1));

                    charS1[0] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[1] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[2] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                }

                // Group two moves digits 4-7 by 7, with the sign set by the parity of digit 6; for
                // example B (11) + 7 = 18 keeps 8, and 3 - 7 = -4 keeps 4.
                if ((long.Parse(charS1[6].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[4].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 7));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[5].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 7));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[6].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 7));
                    str4 = Convert.ToString(Math.Abs((long.Parse(charS1[7].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 7));

                    charS1[4] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[5] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[6] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[7] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }
                else
                {
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[4].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 7));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[5].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 7));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[6].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 7));
                    str4 = Convert.ToString(Math.Abs((long.Parse(charS1[7].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 7));

                    charS1[4] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[5] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[6] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[7] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }
                // Group three moves digits 8-11 by 12, with the sign set by digit 11; for example
                // 9 + 12 = 21 keeps 1, and 5 - 12 = -7 keeps 7.
                if ((long.Parse(charS1[11].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[8].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 12));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[9].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 12));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[10].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 12));
                    str4 = Convert.ToString(Math.Abs((long.Parse(charS1[11].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 12));

                    charS1[8] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[9] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[10] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[11] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }
                else
                {
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[8].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 12));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[9].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 12));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[10].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 12));
                    str4 = Convert.ToString(Math.Abs((long.Parse(charS1[11].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 12));

                    charS1[8] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[9] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[10] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[11] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }

                // sb holds the 12 rewritten characters; every later insert counts positions in
                // this growing buffer, so the order of the inserts is part of the format.
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                sb.Append(charS1, 0, charS1.Length);

                string hxStr = "";

                System.Text.StringBuilder s = new System.Text.StringBuilder();
                // A never-expiring key encodes 12/31/99, which GetExpiryDate reads back as 31
                // December 2099.
                if (NeverExp)
                {
                    s.Append("123199");
                }
                else
                {
                    s.Append(ExpDate.ToString("MMddyy"));
                }

                // The six date digits, read as a decimal number, are written as lowercase hex
                // padded to five characters. 031525 (15 March 2025) is 31525 = 0x7B25, giving
                // 07b25, and 123199 gives 1e13f. No MMddyy value needs more than five hex digits.
                hxStr = string.Format("{0:x}", Convert.ToInt64(s.ToString())).PadLeft(5, '0');

                char[] charStr = hxStr.ToCharArray();

                // The layout is chosen by the whole reference value: divisible by 5 first, then by
                // 3, then even, else the fallback. 00000000000F (15) takes the first branch
                // although 15 is also divisible by 3. KeyValue, deHex and GetExpiryDate test in
                // the same order.
                if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 5 == 0)
                {
                    // Date digits go in reverse at 9, 10, 11, 14 and 16 of the 12-character
                    // buffer, then random digits from 0 to 8 go in at 4, 10 and 15. GetExpiryDate
                    // reads the date from 16, 14, 11, 10 and 9 once the random digits are gone.
                    sb.Insert(9, charStr[4]);
                    sb.Insert(10, charStr[3]);
                    sb.Insert(11, charStr[2]);
                    sb.Insert(14, charStr[1]);
                    sb.Insert(16, charStr[0]);
                    int n1 = random.Next(0, 9);
                    int n2 = random.Next(0, 9);
                    int n3 = random.Next(0, 9);
                    // KeyValue removes these at 15 and then 10, and deHex removes the one at 4.
                    // Removing from the right first keeps each earlier position where it was
                    // inserted.
                    sb.Insert(4, n1.ToString());
                    sb.Insert(10, n2.ToString());
                    sb.Insert(15, n3.ToString());

                }
                else if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 3 == 0)
                {
                    // Date digits go in order at 1, 5, 9, 15 and 16. Random digits go at 3, 15 and
                    // 18; KeyValue strips them at 18 and 15, and deHex strips the one at 3.
                    sb.Insert(1, charStr[0]);
                    sb.Insert(5, charStr[1]);
                    sb.Insert(9, charStr[2]);
                    sb.Insert(15, charStr[3]);
                    sb.Insert(16, charStr[4]);
                    int n1 = random.Next(0, 9);
                    int n2 = random.Next(0, 9);
                    int n3 = random.Next(0, 9);
                    sb.Insert(3, n1.ToString());
                    sb.Insert(15, n2.ToString());
                    sb.Insert(18, n3.ToString());
                }
                else if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    // Date digits go at 3, 8, 9, 13 and 15. Random digits go at 3, 5 and 17;
                    // KeyValue strips them at 17 and 5, and deHex strips the one at 3.
                    sb.Insert(3, charStr[0]);
                    sb.Insert(8, charStr[1]);
                    sb.Insert(9, charStr[2]);
                    sb.Insert(13, charStr[3]);
                    sb.Insert(15, charStr[4]);
                    int n1 = random.Next(0, 9);
                    int n2 = random.Next(0, 9);
                    int n3 = random.Next(0, 9);
                    sb.Insert(3, n1.ToString());
                    sb.Insert(5, n2.ToString());
                    sb.Insert(17, n3.ToString());
                }
                else
                {
                    // Date digits go in reverse at 4, 6, 8, 10 and 12. Random digits go at 4, 13
                    // and 19; KeyValue strips them at 19 and 13, and deHex strips the one at 4.
                    sb.Insert(4, charStr[4]);
                    sb.Insert(6, charStr[3]);
                    sb.Insert(8, charStr[2]);
                    sb.Insert(10, charStr[1]);
                    sb.Insert(12, charStr[0]);
                    int n1 = random.Next(0, 9);
                    int n2 = random.Next(0, 9);
                    int n3 = random.Next(0, 9);
                    sb.Insert(4, n1.ToString());
                    sb.Insert(13, n2.ToString());
                    sb.Insert(19, n3.ToString());
                }
                // Every layout yields 12 + 5 + 3 = 20 characters.
                return sb.ToString();
            }
            catch (System.Exception e1)
            {
                // Any failure, including a non-hex character in the reference number, surfaces as
                // an ApplicationException carrying only the original message.
                throw new System.ApplicationException(e1.Message);
            }
        }
        /// <summary>
        /// Adds a two-digit licence type to a Generate_Key result, giving 22 characters.
        /// GetRefNoBKLicenseKey reads the type back from positions 7 and 15. ValidateLicenseKey
        /// removes position 15 and then 7 before validation, which exactly undoes these two
        /// inserts.
        /// </summary>
        private static string GenereateBKLicenseKey(string RefNumber, bool NeverExp, DateTime ExpDate, string LicenceType)
        {
            try
            {


                System.Text.StringBuilder sb = new System.Text.StringBuilder(Generate_Key(RefNumber, NeverExp, ExpDate));

                // A one-digit type such as 2 becomes 02. GetRefNoBKLicenseKey parses the pair as a
                // decimal number: 1 selects a fixed identity, 2 the MAC address, and anything else
                // the machine name.
                LicenceType = LicenceType.PadLeft(2, '0');
                char[] c = LicenceType.ToCharArray();

                // The second insert counts in the already lengthened buffer, so c[1] lands between
                // original characters 13 and 14.
                sb.Insert(7, c[0]);
                sb.Insert(15, c[1]);
                return sb.ToString();
            }
            catch (System.Exception e1)
            {
                throw new System.ApplicationException(e1.Message);
            }
        }
        /// <summary>
        /// Builds the extended key. It uses the same digit rewrite and date layout as Generate_Key,
        /// plus a two-digit device type and a three-digit item count, for 22 characters. enHex then
        /// adds a fixed 22-digit hex value, giving 23 characters, and two random digits are
        /// inserted after that.
        /// </summary>
        private static string Generate_KeyV2(string RefNumber, bool NeverExp, DateTime ExpDate, string LengthOfKey,String dType, String noOfItems)
        {
            // LengthOfKey is compared with a fixed literal; any other value returns an empty
            // string rather than throwing.
            if (LengthOfKey != "KEY_GENERATION_PASSPHRASE")
            {
                return "";
            }
            
            try
            {
                // Unlike Generate_Key, the reference is normalized first, so dashed MAC addresses
                // and longer identifiers are reduced to 12 characters before the length check.
                RefNumber = ConvertToMacFormat(RefNumber);    // CODE FOR CONVERTING MEID OR LONGER STRING
                if (RefNumber.Length != 12)
                {
                    throw new System.ApplicationException("Invalid Hardware Key");
                }
                Random random = new Random();

                string S1 = RefNumber;
                char[] charS1 = S1.ToCharArray();
                string str1 = "", str2 = "", str3 = "", str4 = "";
                // The three digit-rewrite groups are identical to Generate_Key's, including the
                // parity tests on digits 2, 6 and 11.
                if ((long.Parse(charS1[2].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[0].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 1));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[1].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 1));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[2].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 1));

                    charS1[0] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[1] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[2] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                }
                else
                {
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[0].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 1));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[1].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 1));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[2].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 1));

                    charS1[0] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[1] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[2] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                }

                if ((long.Parse(charS1[6].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[4].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 7));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[5].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 7));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[6].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 7));
                    str4 = Convert.ToString(Math.Abs((long.Parse(charS1[7].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 7));

                    charS1[4] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[5] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[6] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[7] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }
                else
                {
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[4].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 7));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[5].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 7));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[6].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 7));
                    str4 = Convert.ToString(Math.Abs((long.Parse(charS1[7].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 7));

                    charS1[4] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[5] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[6] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[7] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }
                if ((long.Parse(charS1[11].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[8].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 12));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[9].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 12));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[10].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 12));
                    str4 = Convert.ToString(Math.Abs((long.Parse(charS1[11].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) + 12));

                    charS1[8] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[9] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[10] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[11] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }
                else
                {
                    str1 = Convert.ToString(Math.Abs((long.Parse(charS1[8].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 12));
                    str2 = Convert.ToString(Math.Abs((long.Parse(charS1[9].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 12));
                    str3 = Convert.ToString(Math.Abs((long.Parse(charS1[10].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 12));
                    str4 = Convert.ToString(Math.Abs((long.Parse(charS1[11].ToString().Trim(), System.Globalization.NumberStyles.HexNumber)) - 12));

                    charS1[8] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[9] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[10] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[11] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                sb.Append(charS1, 0, charS1.Length);

                string hxStr = "";

                System.Text.StringBuilder s = new System.Text.StringBuilder();
                if (NeverExp)
                {
                    s.Append("123199");
                }
                else
                {
                    s.Append(ExpDate.ToString("MMddyy"));
                }

                hxStr = string.Format("{0:x}", Convert.ToInt64(s.ToString())).PadLeft(5, '0');

                char[] charStr = hxStr.ToCharArray();


                // The device type is padded to two characters; a type of 1 becomes 01, which
                // GetApplicationCode later returns as the binary string 0001.
                string devType = dType.PadLeft(2, '0');

                // Branch order and date positions match Generate_Key, so GetExpiryDate can find
                // the date once the device and item characters are removed again.
                if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 5 == 0)
                {
                    sb.Insert(9, charStr[4]);
                    sb.Insert(10, charStr[3]);
                    sb.Insert(11, charStr[2]);
                    sb.Insert(14, charStr[1]);
                    sb.Insert(16, charStr[0]);

                    // Device digits go in at 12 and then 7, so the second ends up before the
                    // first. GetApplicationCode takes position 7 first and then 12 of the
                    // shortened text, and swaps the pair back.
                    char[] cDevType = devType.ToCharArray();
                    sb.Insert(12, cDevType[0]);
                    sb.Insert(7, cDevType[1]);

                    // Only this branch pads the item count; the other branches index noitm[0] to
                    // noitm[2] directly, so their callers must pass three characters.
                    noOfItems = noOfItems.PadLeft(3, '0');

                    // A count of 000 is written as the fixed filler A, C, D. GetMaxNoofItemsCode
                    // reads it back from 20, 15 and 5 as DCA and maps that to 000.
                    if (noOfItems != "000")
                    {
                        char[] noitm = noOfItems.ToCharArray();
                        sb.Insert(5, noitm[0]);
                        sb.Insert(15, noitm[1]);
                        sb.Insert(20, noitm[2]);

                    }
                    else
                    {
                        sb.Insert(5, 'A');
                        sb.Insert(15, 'C');
                        sb.Insert(20, 'D');
                    }

                    int n1 = random.Next(0, 15);
                    int n2 = random.Next(0, 15);
                    

                    // The 22-character buffer is longer than 21, so enHex adds the fixed value
                    // digit by digit and returns 23 characters. The two random digits are then
                    // placed at 10 and 15, where KeyValue removes them at 15 and then 10.
                    sb = new System.Text.StringBuilder(enHex(sb.ToString(), RefNumber));
                    sb.Insert(10, n1.ToString());
                    sb.Insert(15, n2.ToString());

                }
                else if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 3 == 0)
                {
                    // Date positions as in Generate_Key's second layout. Device digits go at 12
                    // and then 9, and item digits at 6, 16 and 21, or the filler 1, D, 5, which
                    // GetMaxNoofItemsCode reads back as 5D1.
                    sb.Insert(1, charStr[0]);
                    sb.Insert(5, charStr[1]);
                    sb.Insert(9, charStr[2]);
                    sb.Insert(15, charStr[3]);
                    sb.Insert(16, charStr[4]);
                    
                    char[] cDevType = devType.ToCharArray();
                    sb.Insert(12, cDevType[0]);
                    sb.Insert(9, cDevType[1]);

                    if (noOfItems != "000")
                    {
                        char[] noitm = noOfItems.ToCharArray();
                        sb.Insert(6, noitm[0]);
                        sb.Insert(16, noitm[1]);
                        sb.Insert(21, noitm[2]);

                    }
                    else
                    {
                        sb.Insert(6, '1');
                        sb.Insert(16, 'D');
                        sb.Insert(21, '5');
                    }

                    // Random digits go in after enHex at 15 and 18, matching the removals in
                    // KeyValue.
                    int n1 = random.Next(0, 9);
                    int n2 = random.Next(0, 9);

                    sb = new System.Text.StringBuilder(enHex(sb.ToString(), RefNumber));
                    sb.Insert(15, n1.ToString());
                    sb.Insert(18, n2.ToString());
                }
                else if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    // Date positions as in Generate_Key's third layout. Device digits go at 15 and
                    // then 16, and item digits at 4, 14 and 19, or the filler 8, D, 5, read back
                    // as 5D8.
                    sb.Insert(3, charStr[0]);
                    sb.Insert(8, charStr[1]);
                    sb.Insert(9, charStr[2]);
                    sb.Insert(13, charStr[3]);
                    sb.Insert(15, charStr[4]);

                    char[] cDevType = devType.ToCharArray();
                    sb.Insert(15, cDevType[0]);
                    sb.Insert(16, cDevType[1]);

                    if (noOfItems != "000")
                    {
                        char[] noitm = noOfItems.ToCharArray();
                        sb.Insert(4, noitm[0]);
                        sb.Insert(14, noitm[1]);
                        sb.Insert(19, noitm[2]);

                    }
                    else
                    {
                        sb.Insert(4, '8');
                        sb.Insert(14, 'D');
                        sb.Insert(19, '5');
                    }
                    int n1 = random.Next(0, 9);
                    int n2 = random.Next(0, 9);

                    // Random digits go in at 5 and 17 after enHex; KeyValue removes the one at 17
                    // first and then the one at 5.
                    sb = new System.Text.StringBuilder(enHex(sb.ToString(), RefNumber));
                    sb.Insert(5, n1.ToString());
                    sb.Insert(17, n2.ToString());
                }
                else
                {
                    // Fallback layout: the date goes in reverse at 4 to 12, device digits at 7 and
                    // then 2, and item digits at 1, 10 and 12, or the filler 9, 6, A, read back as
                    // A69.
                    sb.Insert(4, charStr[4]);
                    sb.Insert(6, charStr[3]);
                    sb.Insert(8, charStr[2]);
                    sb.Insert(10, charStr[1]);
                    sb.Insert(12, charStr[0]);

                    char[] cDevType = devType.ToCharArray();
                    sb.Insert(7, cDevType[0]);
                    sb.Insert(2, cDevType[1]);

                    if (noOfItems != "000")
                    {
                        char[] noitm = noOfItems.ToCharArray();
                        sb.Insert(1, noitm[0]);
                        sb.Insert(10, noitm[1]);
                        sb.Insert(12, noitm[2]);

                    }
                    else
                    {
                        sb.Insert(1, '9');
                        sb.Insert(10, '6');
                        sb.Insert(12, 'A');
                    }

                    int n1 = random.Next(0, 9);
                    int n2 = random.Next(0, 9);

                    // Random digits go in at 13 and 19 after enHex; KeyValue removes 19 and then
                    // 13.
                    sb = new System.Text.StringBuilder(enHex(sb.ToString(), RefNumber));
                    sb.Insert(13, n1.ToString());
                    sb.Insert(19, n2.ToString());
                }
                return sb.ToString();
            }
            catch (System.Exception e1)
            {
                // Failures are rewrapped as ApplicationException with the original message only,
                // as in Generate_Key.
                throw new System.ApplicationException(e1.Message);
            }
        }
        
        /// <summary>
        /// Compares two keys for the same reference number after KeyValue has stripped their random
        /// digits, ignoring case and surrounding spaces. Two keys generated from the same inputs
        /// differ only in those digits, so they compare equal.
        /// </summary>
        private static bool CompareKey(string key1, string key2, string RefNumber)
        {
            if (KeyValue(key1, RefNumber).Trim().ToString().ToLower() == KeyValue(key2, RefNumber).Trim().ToString().ToLower())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Adds two hex strings of lth digits from the right with carry and returns lth + 1
        /// uppercase digits, the first being the final carry. Both inputs need at least lth
        /// characters. For 0F + 01 with lth 2, the last digits sum to 16, written as 0 carry 1,
        /// then 0 + 0 + 1 = 1, so the result is 010.
        /// </summary>
        private static string addHexString(string S1, string S2, int lth)
        {
            int sum = 0;
            string addvalue = "";
            string rem = "0";
            for (int i = lth - 1; i >= 0; i--)
            {
                sum = Convert.ToInt32(S1.Substring(i, 1), 16) + Convert.ToInt32(S2.Substring(i, 1), 16) + Convert.ToInt32(rem, 16);
                // A digit sum is at most 15 + 15 + 1 = 31. Padded to two hex characters, the first
                // is always the carry and the second the result digit.
                rem = Convert.ToString(sum, 16).PadLeft(2, '0').Substring(0, 1);
                addvalue = Convert.ToString(sum, 16).PadLeft(2, '0').Substring(1, 1) + addvalue;
            }
            addvalue = rem + addvalue;
            return addvalue.ToUpper();
        }
        /// <summary>
        /// Reverses addHexString: it subtracts ToS2 from FromS1 digit by digit with borrow and
        /// returns lth uppercase digits. Both inputs are zero-padded to lth + 1 first, so inputs of
        /// different lengths line up on the right.
        /// </summary>
        private static string subHexString(string FromS1, string ToS2, int lth)
        {
            int len = lth + 1;
            FromS1 = FromS1.PadLeft(len, '0');
            ToS2 = ToS2.PadLeft(len, '0');

            int sub = 0;
            string subvalue = "";
            string rem = "0";
            // The loop stops before index 0, so the leftmost padded digit, the carry addHexString
            // adds, is neither subtracted nor returned.
            for (int i = len - 1; i > 0; i--)
            {
                // Prefixing the minuend digit with 1 borrows 16 in advance. A result of 16 or more
                // leaves 1 in rem, which cancels the extra -1 applied to every later digit. For
                // 010 - 01 with lth 2: 16 - 1 = 15 gives F with rem 0, then 17 - 0 + 0 - 1 = 16
                // gives 0, so the result is 0F, undoing the addHexString example.
                if (i == len - 1)
                    sub = Convert.ToInt32(FromS1.Substring(i, 1).PadLeft(2, '1'), 16) - Convert.ToInt32(ToS2.Substring(i, 1), 16) + Convert.ToInt32(rem, 16);
                else
                    sub = Convert.ToInt32(FromS1.Substring(i, 1).PadLeft(2, '1'), 16) - Convert.ToInt32(ToS2.Substring(i, 1), 16) + Convert.ToInt32(rem, 16) - 1;

                rem = Convert.ToString(sub, 16).PadLeft(2, '0').Substring(0, 1);
                subvalue = Convert.ToString(sub, 16).PadLeft(2, '0').Substring(1, 1) + subvalue;
            }
            return subvalue.ToUpper();
        }
        /// <summary>
        /// Undoes enHex. Text longer than 21 characters is a V2 key body and has the fixed 22-digit
        /// value subtracted, coming back to 22 characters. Shorter text loses the single character
        /// a random digit occupies.
        /// </summary>
        private static string deHex(string sb, string RefNumber)
        {
            if (sb.Length > 21)
            {
                sb = subHexString(sb, "311185736E1266D38045F2", 22);
                return sb;
            }

            // Uses Generate_Key's branch order: position 4 goes for the divisible-by-5 and
            // fallback layouts, position 3 for the other two. For a 20-character key that KeyValue
            // has already shortened by two, this leaves 17 characters.
            string S1 = ConvertToMacFormat(RefNumber);
            if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 5 == 0)
            {
                sb = sb.Remove(4, 1);
                return sb.ToString();
            }
            else if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 3 == 0)
            {
                sb = sb.Remove(3, 1);
                return sb.ToString();
            }
            else if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
            {
                sb = sb.Remove(3, 1);
                return sb.ToString();
            }
            else
            {
                sb = sb.Remove(4, 1);
                return sb.ToString();
            }
        }
        /// <summary>
        /// Counterpart of deHex. Text longer than 21 characters gets the fixed 22-digit hex value
        /// added, yielding 23 digits including the carry. Shorter text gets one random digit from 0
        /// to 8 inserted at 4 or 3, according to the reference layout.
        /// </summary>
        private static string enHex(string sb, string RefNumber)
        {
            if (sb.Length > 21)
            {
                sb = addHexString(sb, "311185736E1266D38045F2", 22);
                return sb;
            }

            string S1 = ConvertToMacFormat(RefNumber);

            Random rnd = new Random();
            int rndvalue = rnd.Next(0, 9);

            if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 5 == 0)
            {
                sb = sb.Insert(4, rndvalue.ToString());
                return sb.ToString();
            }
            else if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 3 == 0)
            {
                sb = sb.Insert(3, rndvalue.ToString());
                return sb.ToString();
            }
            else if ((long.Parse(S1.Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
            {
                sb = sb.Insert(3, rndvalue.ToString());
                return sb.ToString();
            }
            else
            {
                sb = sb.Insert(4, rndvalue.ToString());
                return sb.ToString();
            }
        }
        /// <summary>
        /// Strips the random digits from a key so that keys differing only in them compare equal.
        /// It removes the two right-hand random positions for the reference's layout, higher index
        /// first. deHex then removes the third digit of a 20-character key, or subtracts the fixed
        /// hex value from a V2 key.
        /// </summary>
        private static string KeyValue(string key, string RefNumber)
        {
            try
            {
                string S1 = key;
                string S2 = ConvertToMacFormat(RefNumber);

                System.Text.StringBuilder sb1 = new System.Text.StringBuilder();
                System.Text.StringBuilder sb3 = new System.Text.StringBuilder("");

                sb3.Append(S1);
                if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 5 == 0)
                {
                    // Removing 15 before 10 leaves position 10 where Generate_Key put it; the
                    // reverse order would delete a date or reference character instead.
                    sb3.Remove(15, 1);
                    sb3.Remove(10, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));

                    return (sb3.ToString());
                }
                else if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 3 == 0)
                {
                    sb3.Remove(18, 1);
                    sb3.Remove(15, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));

                    return (sb3.ToString());
                }
                else if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    sb3.Remove(17, 1);
                    sb3.Remove(5, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));

                    return (sb3.ToString());
                }
                else
                {
                    sb3.Remove(19, 1);
                    sb3.Remove(13, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));

                    return (sb3.ToString());
                }
            }
            catch (System.Exception)
            {
                // Rethrows unchanged, so an index error from a key that is too short reaches the
                // caller as it is.
                throw;
            }
        }

        /// <summary>
        /// Recovers the expiry date. It strips the random digits as KeyValue does and, for keys of
        /// 25 or more characters, also removes the device and item characters. The five date hex
        /// digits are then read back in their original order, and the decimal number they form
        /// becomes month, day and a year from 2000 to 2099.
        /// </summary>
        private static DateTime GetExpiryDate(string key, string RefNumber)
        {
            try
            {
                string S1 = key;
                string S2 = ConvertToMacFormat(RefNumber);

                string hxStr = "";

                System.Text.StringBuilder sb1 = new System.Text.StringBuilder();
                System.Text.StringBuilder sb3 = new System.Text.StringBuilder("");

                sb3.Append(S1);
                if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 5 == 0)
                {
                    sb3.Remove(15, 1);
                    sb3.Remove(10, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));


                    // Items come out at 20, 15 and 5, then device digits at 7 and 12, the reverse
                    // of Generate_KeyV2's inserts. The 17 characters left match the Generate_Key
                    // layout.
                    if (key.Length >= 25)
                    {
                        sb3.Remove(20, 1);
                        sb3.Remove(15, 1);
                        sb3.Remove(5, 1);

                        sb3.Remove(7, 1);
                        sb3.Remove(12, 1);
                    }

                    // Positions 16, 14, 11, 10 and 9 hold date digits 0 to 4 once all other
                    // inserts are gone.
                    sb1.Append(sb3.ToString().Substring(16, 1));
                    sb1.Append(sb3.ToString().Substring(14, 1));
                    sb1.Append(sb3.ToString().Substring(11, 1));
                    sb1.Append(sb3.ToString().Substring(10, 1));
                    sb1.Append(sb3.ToString().Substring(9, 1));
                    hxStr = sb1.ToString();

                }
                else if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 3 == 0)
                {
                    sb3.Remove(18, 1);
                    sb3.Remove(15, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));
                    // For V2 keys the item digits come out at 21, 16 and 6, then the device digits
                    // at 9 and 12, the reverse of their insertion.
                    if (key.Length >= 25)
                    {
                        sb3.Remove(21, 1);
                        sb3.Remove(16, 1);
                        sb3.Remove(6, 1);

                        sb3.Remove(9, 1);
                        sb3.Remove(12, 1);
                    }

                    // In this layout the date digits were inserted in order, so they are read in
                    // that same order.
                    sb1.Append(sb3.ToString().Substring(1, 1));
                    sb1.Append(sb3.ToString().Substring(5, 1));
                    sb1.Append(sb3.ToString().Substring(9, 1));
                    sb1.Append(sb3.ToString().Substring(15, 1));
                    sb1.Append(sb3.ToString().Substring(16, 1));
                    hxStr = sb1.ToString();
                }
                else if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    sb3.Remove(17, 1);
                    sb3.Remove(5, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));
                    if (key.Length >= 25)
                    {
                        // Here the device digits sit side by side at 15 and 16 after the items are
                        // gone, so removing 16 and then 15 takes both.
                        sb3.Remove(19, 1);
                        sb3.Remove(14, 1);
                        sb3.Remove(4, 1);

                        sb3.Remove(16, 1);
                        sb3.Remove(15, 1);
                    }

                    sb1.Append(sb3.ToString().Substring(3, 1));
                    sb1.Append(sb3.ToString().Substring(8, 1));
                    sb1.Append(sb3.ToString().Substring(9, 1));
                    sb1.Append(sb3.ToString().Substring(13, 1));
                    sb1.Append(sb3.ToString().Substring(15, 1));
                    hxStr = sb1.ToString();
                }
                else
                {
                    sb3.Remove(19, 1);
                    sb3.Remove(13, 1);
                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));
                    if (key.Length >= 25)
                    {
                        // Items come out at 12, 10 and 1, then device digits at 2 and 7, the
                        // reverse of Generate_KeyV2's inserts for the fallback layout.
                        sb3.Remove(12, 1);
                        sb3.Remove(10, 1);
                        sb3.Remove(1, 1);
                        sb3.Remove(2, 1);
                        sb3.Remove(7, 1);
                    }

                    sb1.Append(sb3.ToString().Substring(12, 1));
                    sb1.Append(sb3.ToString().Substring(10, 1));
                    sb1.Append(sb3.ToString().Substring(8, 1));
                    sb1.Append(sb3.ToString().Substring(6, 1));
                    sb1.Append(sb3.ToString().Substring(4, 1));
                    hxStr = sb1.ToString();
                }



                // The hex digits give back the MMddyy number. 07b25 is 31525, which has only five
                // digits because the month's leading zero is lost, and 1e13f is 123199.
                hxStr = Convert.ToInt32(hxStr, 16).ToString();
                // Five digits mean a one-digit month: 31525 becomes 03/15/2025.
                if (hxStr.Length == 5)
                {
                    sb3.Remove(0, sb3.Length);
                    sb3.Append("0");
                    sb3.Append(hxStr.Substring(0, 1));
                    sb3.Append("/");
                    sb3.Append(hxStr.Substring(1, 2));
                    sb3.Append("/20");
                    sb3.Append(hxStr.Substring(3, 2));
                }
                // Six digits split directly: 123199 becomes 12/31/2099, the never-expire date.
                if (hxStr.Length == 6)
                {
                    sb3.Remove(0, sb3.Length);
                    sb3.Append(hxStr.Substring(0, 2));
                    sb3.Append("/");
                    sb3.Append(hxStr.Substring(2, 2));
                    sb3.Append("/20");
                    sb3.Append(hxStr.Substring(4, 2));
                }
                try
                {
                    int year;
                    int month;
                    int day;

                    year = 0;

                    // Fixed offsets read MM, dd and yyyy from the text built above. An impossible
                    // date such as month 13 makes the DateTime constructor throw, which is
                    // reported as an invalid license key.
                    month = Convert.ToInt32(sb3.ToString(0, 2));
                    day = Convert.ToInt32(sb3.ToString(3, 2));
                    year = Convert.ToInt32(sb3.ToString(6, 4));

                    DateTime tmpDate = new DateTime(year, month, day);

                    return tmpDate;
                }
                catch (System.Exception e1)
                {
                    throw new System.ApplicationException("Invalid License Key.", e1);
                }
            }
            catch (System.Exception e2)
            {
                // Every failure, including a too-short key or a non-hex reference, becomes this
                // one message with the cause attached.
                throw new System.ApplicationException("Invalid License Key.", e2);
            }
        }

        /// <summary>
        /// Reads the two device-type digits from a V2 key and returns their value as a binary
        /// string of at least four digits. After the random digits and, for 25-character keys, the
        /// item digits are stripped, the device digits are picked out in reverse insertion order
        /// and swapped back.
        /// </summary>
        private static string GetApplicationCode( string key, string RefNumber)
        {
            try
            {
                string S1 = key;
                string S2 = ConvertToMacFormat(RefNumber);

                string hxStr = "";

                System.Text.StringBuilder sb1 = new System.Text.StringBuilder();
                System.Text.StringBuilder sb3 = new System.Text.StringBuilder("");

                sb3.Append(S1);
                if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 5 == 0)
                {
                    sb3.Remove(15, 1);
                    sb3.Remove(10, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));

                    if (key.Length >= 25)
                    {
                        sb3.Remove(20, 1);
                        sb3.Remove(15, 1);
                        sb3.Remove(5, 1);
                    }

                    // Position 7 holds the second device digit; removing it brings the first
                    // device digit to position 12.
                    sb1.Append(sb3.ToString().Substring(7, 1));
                    sb3.Remove(7, 1);

                    sb1.Append(sb3.ToString().Substring(12, 1));
                    sb3.Remove(12, 1);
                    hxStr = sb1.ToString();
                }
                else if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 3 == 0)
                {
                    sb3.Remove(18, 1);
                    sb3.Remove(15, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));
                    if (key.Length >= 25)
                    {
                        sb3.Remove(21, 1);
                        sb3.Remove(16, 1);
                        sb3.Remove(6, 1);
                    }

                    // In this layout the second device digit sits at 9 and, once it is removed,
                    // the first at 12.
                    sb1.Append(sb3.ToString().Substring(9, 1));
                    sb3.Remove(9, 1);

                    sb1.Append(sb3.ToString().Substring(12, 1));
                    sb3.Remove(12, 1);
                    hxStr = sb1.ToString();
                }
                else if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    sb3.Remove(17, 1);
                    sb3.Remove(5, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));
                    if (key.Length >= 25)
                    {
                        sb3.Remove(19, 1);
                        sb3.Remove(14, 1);
                        sb3.Remove(4, 1);
                    }

                    // The device digits are adjacent here, so 16 is read first and then 15.
                    sb1.Append(sb3.ToString().Substring(16, 1));
                    sb3.Remove(16, 1);

                    sb1.Append(sb3.ToString().Substring(15, 1));
                    sb3.Remove(15, 1);
                    hxStr = sb1.ToString();
                }
                else
                {
                    sb3.Remove(19, 1);
                    sb3.Remove(13, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));
                    if (key.Length >= 25)
                    {
                        sb3.Remove(12, 1);
                        sb3.Remove(10, 1);
                        sb3.Remove(1, 1);
                    }

                    // The second device digit sits at 2 and, after its removal, the first at 7.
                    sb1.Append(sb3.ToString().Substring(2, 1));
                    sb3.Remove(2, 1);

                    sb1.Append(sb3.ToString().Substring(7, 1));
                    sb3.Remove(7, 1);
                    hxStr = sb1.ToString();
                }

                string h1;
                // Reverse values to get actual MTV value.
                h1 = hxStr.Substring(1, 1) + hxStr.Substring(0, 1);
                // The two digits are parsed as hex and written in base 2, padded to four digits:
                // 02 gives 0010 and 0C gives 1100, while values of 10 hex and above give five or
                // more digits.
                hxStr = Convert.ToString(Convert.ToInt32(h1, 16), 2);
                return hxStr.PadLeft(4, '0');

            }
            catch (System.Exception e1)
            {
                // All failures are reported under one message with the cause attached.
                throw new System.ApplicationException("Invalid Hardware Key or Registration key.", e1);
            }
        }

        /// <summary>
        /// Turns the three-character item code into a count. The first character is a scale (0 = as
        /// is, 1 = times 100, 2 = times 1000) and the next two form a decimal number. For 150 the
        /// count is 50 × 100 = 5000, for 025 it is 25, and for 000, which the filler patterns map
        /// to, it is 0; any other scale throws.
        /// </summary>
        private static int GetMaxNoofItems(string key, string RefNumber)
        {
            string strValue = "";
            string item;
            item = GetMaxNoofItemsCode(key, RefNumber);
            strValue = item.Substring(1, 1) + item.Substring(2, 1);

            int maxItems = 0;

            if (item.Substring(0, 1).ToString() == "0")
            {
                maxItems = Convert.ToInt32(strValue);
            }
            else if (item.Substring(0, 1).ToString() == "1")
            {
                maxItems = Convert.ToInt32(strValue) * 100;
            }
            else if (item.Substring(0, 1).ToString() == "2")
            {
                maxItems = Convert.ToInt32(strValue) * 1000;
            }
            else
            {
                throw new System.ApplicationException("Invalid Key");
            }

            return maxItems;
        }
        /// <summary>
        /// Extracts the three item-count characters from a V2 key. After the random digits are
        /// stripped as in KeyValue, the characters are taken from the rightmost insert position
        /// leftwards, which lists them in reverse. A known filler is replaced by 000, and the
        /// result is reversed into the order Generate_KeyV2 received.
        /// </summary>
        private static string GetMaxNoofItemsCode(string key, string RefNumber)
        {
            try
            {
                string S1 = key;
                string S2 = ConvertToMacFormat(RefNumber);

                string hxStr = "";

                System.Text.StringBuilder sb1 = new System.Text.StringBuilder();
                System.Text.StringBuilder sb3 = new System.Text.StringBuilder("");

                sb3.Append(S1);
                if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 5 == 0)
                {
                    sb3.Remove(15, 1);
                    sb3.Remove(10, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));


                    // Items were the last characters inserted, at 5, 15 and 20, so they are read
                    // and removed from 20 downwards while their positions are still unchanged.
                    sb1.Append(sb3.ToString().Substring(20, 1));
                    sb3.Remove(20, 1);

                    sb1.Append(sb3.ToString().Substring(15, 1));
                    sb3.Remove(15, 1);

                    sb1.Append(sb3.ToString().Substring(5, 1));
                    sb3.Remove(5, 1);

                    hxStr = sb1.ToString();
                }
                else if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 3 == 0)
                {
                    sb3.Remove(18, 1);
                    sb3.Remove(15, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));

                    sb1.Append(sb3.ToString().Substring(21, 1));
                    sb3.Remove(21, 1);

                    sb1.Append(sb3.ToString().Substring(16, 1));
                    sb3.Remove(16, 1);

                    sb1.Append(sb3.ToString().Substring(6, 1));
                    sb3.Remove(6, 1);

                    hxStr = sb1.ToString();
                }
                else if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    sb3.Remove(17, 1);
                    sb3.Remove(5, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));

                    sb1.Append(sb3.ToString().Substring(19, 1));
                    sb3.Remove(19, 1);

                    sb1.Append(sb3.ToString().Substring(14, 1));
                    sb3.Remove(14, 1);

                    sb1.Append(sb3.ToString().Substring(4, 1));
                    sb3.Remove(4, 1);
                    hxStr = sb1.ToString();
                }
                else
                {
                    sb3.Remove(19, 1);
                    sb3.Remove(13, 1);

                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));

                    sb1.Append(sb3.ToString().Substring(12, 1));
                    sb3.Remove(12, 1);

                    sb1.Append(sb3.ToString().Substring(10, 1));
                    sb3.Remove(10, 1);

                    sb1.Append(sb3.ToString().Substring(1, 1));
                    sb3.Remove(1, 1);

                    hxStr = sb1.ToString();
                }

                // Each pattern is one layout's filler read backwards: A, C, D at 5, 15 and 20 read
                // from the right gives DCA. A count of 000 therefore comes out as 000.
                hxStr = hxStr.Replace("A69", "000");
                hxStr = hxStr.Replace("5D8", "000");
                hxStr = hxStr.Replace("5D1", "000");
                hxStr = hxStr.Replace("DCA", "000");
                // Reversing the three characters restores the order given to Generate_KeyV2; a
                // reading of 051 becomes 150.
                return hxStr.Substring(2, 1) + hxStr.Substring(1, 1) + hxStr.Substring(0, 1);
            }
            catch (System.Exception e1)
            {
                throw new System.ApplicationException("Invalid Hardware Key or Registration key.", e1);
            }
        }

        /// <summary>
        /// Returns true when every character is a decimal digit or A-F, ignoring case; an empty
        /// string passes.
        /// </summary>
        private static bool Validate_MACAddress(string RefNumber)
        {
            foreach (char c in RefNumber.ToUpper().ToCharArray())
            {
                if ((!IsNumeric(c.ToString())) && (c != 'A' && c != 'B' && c != 'C' && c != 'D' && c != 'E' && c != 'F'))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Tries Convert.ToInt64 and reports whether it threw; for the one-character strings passed
        /// here, only 0-9 succeed.
        /// </summary>
        private static bool IsNumeric(object num)
        {
            try
            {
                Convert.ToInt64(num);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks a key whose type characters are already removed. It reads the expiry date from
        /// the key, rebuilds a key for that date with Generate_Key and compares the two with
        /// CompareKey. A key therefore passes only if its other characters are exactly what this
        /// reference number produces. A mismatch or an expired key shows a message box and returns
        /// false.
        /// </summary>
        private static bool IsValidKey(string key, string RefNumber)
        {
            string S2 = RefNumber.ToUpper();
            string key1 = key.ToUpper();

            // Sets the static dateExpired even if the comparison fails later; a key whose date
            // cannot be read throws from here.
            dateExpired = GetExpiryDate(key1, S2);

            // Passing NeverExp as false also covers never-expiring keys, because 31 December 2099
            // formats back to 123199, the digits Generate_Key writes for NeverExp.
            string strKey = Generate_Key(S2, false, dateExpired);

            if (CompareKey(strKey, key1, S2))
            {
                if (handelExpiration)
                {
                    // The expiry must be after today, so a key expiring today counts as expired. A
                    // date within iExpMessageDays of today shows the warning but still returns
                    // true.
                    if (dateExpired > DateTime.Today)
                    {
                        if (dateExpired <= DateTime.Today.AddDays(iExpMessageDays))
                            MessageBox.Show("Your License will expire on " + dateExpired.ToShortDateString(), msgWindowTitle);
                    }
                    else
                    {
                        MessageBox.Show("Your License has been expired. Please contact your vendor.", msgWindowTitle);
                        return false;
                    }
                }
                return true;
            }
            MessageBox.Show("Invalid License Key.", msgWindowTitle);
            return false;
        }

        /// <summary>
        /// Writes the reference number, key and product name joined by seperator, ASCII-encoded and
        /// then Base64, replacing any existing file at FilePath; ValidateLicenseKey and
        /// UpdateBKLicenseKey read this format back.
        /// </summary>
        private static void InstallLicense(string Lkey, string RefNo)
        {
            try
            {
                string FileContent;
                FileContent = RefNo + seperator + Lkey + seperator + ProductName;

                // Encoding.ASCII turns any non-ASCII character into a question mark, so a product
                // name containing such characters is stored in altered form.
                byte[] bytes = Encoding.ASCII.GetBytes(FileContent);
                string encodedText = Convert.ToBase64String(bytes);

                FileStream fs = new FileStream(FilePath, FileMode.Create);
                StreamWriter sw = new StreamWriter(fs);
                sw.Write(encodedText);
                sw.Close();
                fs.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Converts a Hex string into Ascii string. 
        /// </summary>
        /// <param name="Data">A hex string.</param>
        /// <returns>Ascii Data string.</returns>
        private static string Data_Hex_Asc(ref string Data)
        {
            // Consumes Data two hex digits at a time, so the caller's string is empty afterwards;
            // 4142 gives AB, and an odd length throws on the last single digit.
            string Data1 = "";
            string AscStr = "";
            while (Data.Length > 0)
            {
                Data1 = Convert.ToChar(Convert.ToUInt32(Data.Substring(0, 2), 16)).ToString();
                AscStr = AscStr + Data1;
                Data = Data.Substring(2, Data.Length - 2);
            }
            return AscStr;
        }

        /// <summary>
        /// Converts an Ascii String into Hex string.
        /// </summary>
        /// <param name="Data">A Ascii String.</param>
        /// <returns>Hex string.</returns>
        private static string Data_Asc_Hex(ref string Data)
        {
            // Also empties the caller's string through ref. Conversion.Hex does not pad, so a
            // character below 0x10 contributes one digit: AB gives 4142 but a tab gives 9.
            string HxStr = "";
            string Data1;
            while (Data.Length > 0)
            {
                Data1 = Conversion.Hex(Strings.Asc(Data.Substring(0, 1).ToString()));
                Data = Data.Substring(1, Data.Length - 1);
                HxStr = HxStr + Data1;
            }
            return HxStr;
        }

        /// <summary>
        /// Uses Visual Basic Library fucntions for getting Ascii code. Rest all same as in Generate_Key.
        /// This function is just for backward compatibility.
        /// </summary>
        private static string Generate_KeyASCII(string RefNumber, bool NeverExp, DateTime ExpDate)
        {
            try
            {

                if (RefNumber.Length != 12)
                {
                    throw new System.ApplicationException("Invalid Hardware Key");
                }
                Random random = new Random();

                string S1 = RefNumber;
                char[] charS1 = S1.ToCharArray();
                // The layout below depends on the sum of the character codes, so upper- and
                // lower-case references can choose different layouts. 000000000001 sums to 11 × 48
                // + 49 = 577, which is odd and not divisible by 5 or 3, so it takes the fallback.
                long Asc = 0;
                foreach (char c in charS1)
                {
                    Asc = Asc + Strings.Asc(c);
                }
                string str1 = "", str2 = "", str3 = "", str4 = "";
                // Character codes replace hex values here: 0 has code 48, so with +1 it becomes 49
                // and keeps 9, while with -1 it becomes 47 and keeps 7.
                if (Strings.Asc(charS1[2].ToString().Trim()) % 2 == 0)
                {
                    str1 = Convert.ToString(Strings.Asc(charS1[0].ToString().Trim()) + 1);
                    str2 = Convert.ToString(Strings.Asc(charS1[1].ToString().Trim()) + 1);
                    str3 = Convert.ToString(Strings.Asc(charS1[2].ToString().Trim()) + 1);

                    charS1[0] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[1] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[2] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                }
                else
                {
                    str1 = Convert.ToString(Strings.Asc(charS1[0].ToString().Trim()) - 1);
                    str2 = Convert.ToString(Strings.Asc(charS1[1].ToString().Trim()) - 1);
                    str3 = Convert.ToString(Strings.Asc(charS1[2].ToString().Trim()) - 1);

                    charS1[0] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[1] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[2] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                }

                if (Strings.Asc(charS1[6].ToString().Trim()) % 2 == 0)
                {
                    str1 = Convert.ToString(Strings.Asc(charS1[4].ToString().Trim()) + 7);
                    str2 = Convert.ToString(Strings.Asc(charS1[5].ToString().Trim()) + 7);
                    str3 = Convert.ToString(Strings.Asc(charS1[6].ToString().Trim()) + 7);
                    str4 = Convert.ToString(Strings.Asc(charS1[7].ToString().Trim()) + 7);

                    charS1[4] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[5] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[6] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[7] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }
                else
                {
                    str1 = Convert.ToString(Strings.Asc(charS1[4].ToString().Trim()) - 7);
                    str2 = Convert.ToString(Strings.Asc(charS1[5].ToString().Trim()) - 7);
                    str3 = Convert.ToString(Strings.Asc(charS1[6].ToString().Trim()) - 7);
                    str4 = Convert.ToString(Strings.Asc(charS1[7].ToString().Trim()) - 7);

                    charS1[4] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[5] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[6] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[7] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }
                if (Strings.Asc(charS1[11].ToString().Trim()) % 2 == 0)
                {
                    str1 = Convert.ToString(Strings.Asc(charS1[8].ToString().Trim()) + 12);
                    str2 = Convert.ToString(Strings.Asc(charS1[9].ToString().Trim()) + 12);
                    str3 = Convert.ToString(Strings.Asc(charS1[10].ToString().Trim()) + 12);
                    str4 = Convert.ToString(Strings.Asc(charS1[11].ToString().Trim()) + 12);

                    charS1[8] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[9] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[10] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[11] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }
                else
                {
                    str1 = Convert.ToString(Strings.Asc(charS1[8].ToString().Trim()) - 12);
                    str2 = Convert.ToString(Strings.Asc(charS1[9].ToString().Trim()) - 12);
                    str3 = Convert.ToString(Strings.Asc(charS1[10].ToString().Trim()) - 12);
                    str4 = Convert.ToString(Strings.Asc(charS1[11].ToString().Trim()) - 12);

                    charS1[8] = Convert.ToChar(str1.Substring(str1.Length - 1, 1));
                    charS1[9] = Convert.ToChar(str2.Substring(str2.Length - 1, 1));
                    charS1[10] = Convert.ToChar(str3.Substring(str3.Length - 1, 1));
                    charS1[11] = Convert.ToChar(str4.Substring(str4.Length - 1, 1));
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                sb.Append(charS1, 0, charS1.Length);

                string hxStr = "";

                System.Text.StringBuilder s = new System.Text.StringBuilder();
                if (NeverExp)
                {
                    s.Append("123199");
                }
                else
                {
                    s.Append(ExpDate.ToString("MMddyy"));
                }

                hxStr = string.Format("{0:x}", Convert.ToInt64(s.ToString())).PadLeft(5, '0');

                char[] charStr = hxStr.ToCharArray();

                // The insert positions match Generate_Key's four layouts, so the result is also 20
                // characters; only the value that selects the layout differs.
                if ((Asc) % 5 == 0)
                {
                    sb.Insert(9, charStr[4]);
                    sb.Insert(10, charStr[3]);
                    sb.Insert(11, charStr[2]);
                    sb.Insert(14, charStr[1]);
                    sb.Insert(16, charStr[0]);
                    int n1 = random.Next(0, 9);
                    int n2 = random.Next(0, 9);
                    int n3 = random.Next(0, 9);
                    sb.Insert(4, n1.ToString());
                    sb.Insert(10, n2.ToString());
                    sb.Insert(15, n3.ToString());

                }
                else if ((Asc) % 3 == 0)
                {
                    sb.Insert(1, charStr[0]);
                    sb.Insert(5, charStr[1]);
                    sb.Insert(9, charStr[2]);
                    sb.Insert(15, charStr[3]);
                    sb.Insert(16, charStr[4]);
                    int n1 = random.Next(0, 9);
                    int n2 = random.Next(0, 9);
                    int n3 = random.Next(0, 9);
                    sb.Insert(3, n1.ToString());
                    sb.Insert(15, n2.ToString());
                    sb.Insert(18, n3.ToString());
                }
                else if ((Asc) % 2 == 0)
                {
                    sb.Insert(3, charStr[0]);
                    sb.Insert(8, charStr[1]);
                    sb.Insert(9, charStr[2]);
                    sb.Insert(13, charStr[3]);
                    sb.Insert(15, charStr[4]);
                    int n1 = random.Next(0, 9);
                    int n2 = random.Next(0, 9);
                    int n3 = random.Next(0, 9);
                    sb.Insert(3, n1.ToString());
                    sb.Insert(5, n2.ToString());
                    sb.Insert(17, n3.ToString());
                }
                else
                {
                    sb.Insert(4, charStr[4]);
                    sb.Insert(6, charStr[3]);
                    sb.Insert(8, charStr[2]);
                    sb.Insert(10, charStr[1]);
                    sb.Insert(12, charStr[0]);
                    int n1 = random.Next(0, 9);
                    int n2 = random.Next(0, 9);
                    int n3 = random.Next(0, 9);
                    sb.Insert(4, n1.ToString());
                    sb.Insert(13, n2.ToString());
                    sb.Insert(19, n3.ToString());
                }
                return sb.ToString();
            }
            catch (System.Exception e1)
            {
                throw new System.ApplicationException(e1.Message);
            }
        }

        /// <summary>
        /// Fetches expiry date of a license key by decrypting using relevant reference number.
        /// This function uses Vb library function to get Ascii code.
        /// This function is just for backward compatibility.
        /// </summary>
        private static DateTime GetExpiryDateASCII(string key, string RefNumber)
        {
            try
            {
                string S1 = key;
                string S2 = RefNumber;
                char[] charS1 = S2.ToCharArray();
                // Sum of the reference's character codes, as in Generate_KeyASCII, used for the
                // first layout test.
                long Asc = 0;
                foreach (char c in charS1)
                {
                    Asc = Asc + Strings.Asc(c);
                }
                string hxStr = "";
                System.Text.StringBuilder sb1 = new System.Text.StringBuilder();
                System.Text.StringBuilder sb3 = new System.Text.StringBuilder("");

                sb3.Append(S1);
                if ((Asc) % 5 == 0)
                {
                    sb3.Remove(15, 1);
                    sb3.Remove(10, 1);
                    // Stripping, V2 removals and date positions in every branch follow
                    // GetExpiryDate exactly.
                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));
                    if (key.Length >= 25)
                    {
                        sb3.Remove(20, 1);
                        sb3.Remove(15, 1);
                        sb3.Remove(5, 1);
                        sb3.Remove(7, 1);
                        sb3.Remove(12, 1);
                    }
                    sb1.Append(sb3.ToString().Substring(16, 1));
                    sb1.Append(sb3.ToString().Substring(14, 1));
                    sb1.Append(sb3.ToString().Substring(11, 1));
                    sb1.Append(sb3.ToString().Substring(10, 1));
                    sb1.Append(sb3.ToString().Substring(9, 1));
                    hxStr = sb1.ToString();

                }
                else if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 3 == 0)
                {
                    sb3.Remove(18, 1);
                    sb3.Remove(15, 1);
                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));
                    if (key.Length >= 25)
                    {
                        sb3.Remove(21, 1);
                        sb3.Remove(16, 1);
                        sb3.Remove(6, 1);
                        sb3.Remove(9, 1);
                        sb3.Remove(12, 1);
                    }
                    sb1.Append(sb3.ToString().Substring(1, 1));
                    sb1.Append(sb3.ToString().Substring(5, 1));
                    sb1.Append(sb3.ToString().Substring(9, 1));
                    sb1.Append(sb3.ToString().Substring(15, 1));
                    sb1.Append(sb3.ToString().Substring(16, 1));
                    hxStr = sb1.ToString();
                }
                else if ((long.Parse(S2.Trim(), System.Globalization.NumberStyles.HexNumber)) % 2 == 0)
                {
                    sb3.Remove(17, 1);
                    sb3.Remove(5, 1);
                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));
                    if (key.Length >= 25)
                    {
                        sb3.Remove(19, 1);
                        sb3.Remove(14, 1);
                        sb3.Remove(4, 1);
                        sb3.Remove(16, 1);
                        sb3.Remove(15, 1);
                    }
                    sb1.Append(sb3.ToString().Substring(3, 1));
                    sb1.Append(sb3.ToString().Substring(8, 1));
                    sb1.Append(sb3.ToString().Substring(9, 1));
                    sb1.Append(sb3.ToString().Substring(13, 1));
                    sb1.Append(sb3.ToString().Substring(15, 1));
                    hxStr = sb1.ToString();
                }
                else
                {
                    sb3.Remove(19, 1);
                    sb3.Remove(13, 1);
                    sb3 = new System.Text.StringBuilder(deHex(sb3.ToString(), RefNumber));
                    if (key.Length >= 25)
                    {
                        sb3.Remove(12, 1);
                        sb3.Remove(10, 1);
                        sb3.Remove(1, 1);
                        sb3.Remove(2, 1);
                        sb3.Remove(7, 1);
                    }
                    sb1.Append(sb3.ToString().Substring(12, 1));
                    sb1.Append(sb3.ToString().Substring(10, 1));
                    sb1.Append(sb3.ToString().Substring(8, 1));
                    sb1.Append(sb3.ToString().Substring(6, 1));
                    sb1.Append(sb3.ToString().Substring(4, 1));
                    hxStr = sb1.ToString();
                }



                // The same MMddyy decoding as GetExpiryDate: five digits mean a one-digit month,
                // and the year is always 20yy.
                hxStr = Convert.ToInt32(hxStr, 16).ToString();
                if (hxStr.Length == 5)
                {
                    sb3.Remove(0, sb3.Length);
                    sb3.Append("0");
                    sb3.Append(hxStr.Substring(0, 1));
                    sb3.Append("/");
                    sb3.Append(hxStr.Substring(1, 2));
                    sb3.Append("/20");
                    sb3.Append(hxStr.Substring(3, 2));
                }
                if (hxStr.Length == 6)
                {
                    sb3.Remove(0, sb3.Length);
                    sb3.Append(hxStr.Substring(0, 2));
                    sb3.Append("/");
                    sb3.Append(hxStr.Substring(2, 2));
                    sb3.Append("/20");
                    sb3.Append(hxStr.Substring(4, 2));
                }
                try
                {
                    int year;
                    int month;
                    int day;

                    year = 0;

                    month = Convert.ToInt32(sb3.ToString(0, 2));
                    day = Convert.ToInt32(sb3.ToString(3, 2));
                    year = Convert.ToInt32(sb3.ToString(6, 4));

                    DateTime tmpDate = new DateTime(year, month, day);

                    return tmpDate;
                }
                catch (System.Exception e1)
                {
                    throw new System.ApplicationException("Invalid Hardware Key or Registration Key.", e1);
                }
            }
            catch (System.Exception e2)
            {
                throw new System.ApplicationException("Invalid Hardware Key or Registration key.", e2);
            }
        }

        /// <summary>
        /// Validates the License key stored in the license file, or asks for a License key and installs it when no file exists.
        /// </summary>
        /// <returns>True when valid license key is available otherwise false.</returns>
        public static bool ValidateLicenseKey()
        {
            try
            {
                // An installed file is checked again on every call. Without a file the user is
                // asked for a key, which is installed only if it validates.
                if (System.IO.File.Exists(FilePath))
                {
                    FileStream fileStream = new FileStream(FilePath, FileMode.Open);
                    StreamReader sr = new StreamReader(fileStream);
                    string fileData = sr.ReadToEnd();
                    sr.Close();
                    fileStream.Close();

                    // The file holds Base64 of ASCII text. Empty parts are dropped by the split,
                    // so a missing middle field shifts the later fields down.
                    byte[] bytes = Convert.FromBase64String(fileData);
                    string decodedText = Encoding.ASCII.GetString(bytes);
                    string[] sContent = decodedText.Split(new string[] { seperator }, StringSplitOptions.RemoveEmptyEntries);
                    if (sContent == null || sContent.Length < 2)
                    {
                        throw new System.Exception("License key is corrupted. Please contact your vendor.");
                    }

                    string strRefNumber = sContent[0];
                    string strKey = sContent[1];
                    string PName = sContent[2];
                    // The stored product name replaces ProductName before the reference is
                    // derived, so the file rather than the caller's setting decides which name is
                    // used.
                    ProductName = PName;
                    // The reference number is recomputed from the key's type digits, this
                    // machine's identity and the product name, so a file written on another
                    // machine gives a different value and is rejected.
                    string strRefNumTemp = GetRefNoBKLicenseKey(strKey);

                    if (strRefNumber == strRefNumTemp)
                    {
                        // Removing 15 and then 7 drops the two type characters
                        // GenereateBKLicenseKey inserted, leaving the 20-character form IsValidKey
                        // expects.
                        strKey = strKey.Remove(15, 1);
                        strKey = strKey.Remove(7, 1);
                        return IsValidKey(strKey, strRefNumber);
                    }
                    else
                    {
                        throw new System.Exception("Invalid Reference number.");
                    }
                }
                else
                {
                    // With goSmoothWithTrial set, no dialog appears and the code below uses
                    // whatever LKey already holds.
                    if (!goSmoothWithTrial)
                    {
                        frmLicense frmLicensekey = new frmLicense();
                        frmLicensekey.ShowDialog();
                    }
                    

                    // Without a key or a product name no reference can be derived, so the call
                    // returns false without a message.
                    if (LKey == "")
                    {
                        return false;
                    }
                        
                    if (ProductName == "")
                    {
                        return false;
                    }
                        
                    // On success the entered key, type characters included, is written with its
                    // derived reference number, so later calls take the file branch.
                    string strRefNumber = GetRefNoBKLicenseKey(LKey);
                    string templkey = LKey;
                    templkey = templkey.Remove(15, 1);
                    templkey = templkey.Remove(7, 1);

                    if (IsValidKey(templkey, strRefNumber))
                    {
                        InstallLicense(LKey, strRefNumber);
                        return true;
                    }
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Every error, including the corrupted-file and wrong-reference exceptions above,
                // ends here as a message box and a false result.
                MessageBox.Show(ex.Message, msgWindowTitle);
                return false;
            }
        }

        /// <summary>
        /// Keeps only the last hex digit of each character code, one digit per character: PC-01
        /// maps P (0x50), C (0x43), - (0x2D), 0 (0x30) and 1 (0x31) to 03D01.
        /// </summary>
        private static string convertToHexString(string strIP)
        {
            string strHexVal = "";
            string strVal = "";

            char[] charClientIP = strIP.ToCharArray();
            foreach (char cp in charClientIP)
            {
                strVal = Convert.ToString((int)cp, 16);
                strVal = strVal.Substring(strVal.Length - 1, 1);
                strHexVal += strVal;
            }
            return strHexVal.ToUpper();
        }
        /// <summary>
        /// Forces exactly len characters: longer text is sampled at every (length / len)-th
        /// character, and shorter text is zero-padded on the left. A 30-character string with len
        /// 12 keeps indices 0, 2, ..., 22, and a 20-character one steps by 1 and keeps its first
        /// 12.
        /// </summary>
        private static string limitLength(string str, int len)
        {
            int slen = str.Length;
            int loc = 1;
            String val = "";
            if (slen > len)
            {
                // Integer division keeps loc at least 1 and len × loc no larger than slen, so the
                // loop always collects len characters before reaching the end.
                loc = Math.Abs(slen / len);
                int j = 0;
                for (int i = 0; i <= slen - 1; i += loc)
                {
                    val += str.Substring(i, 1);
                    j += 1;

                    if (j == len)
                        break;
                }
                str = val;
            }
            else if (slen < len)
            {
                str = str.PadLeft(len, '0');
            }
            return str;
        }
        /// <summary>
        /// Chains the two helpers into a 12-hex-digit value, so 03D01 becomes 000000003D01; any
        /// failure, such as a null input, raises this generic conversion error instead.
        /// </summary>
        private static string GetHexValue(string strValue)
        {
            try
            {
                return limitLength(convertToHexString(strValue), 12);
            }
            catch (System.Exception)
            {
                throw new System.Exception("Error while converting string to fixed length HEX value.");
            }
        }
        /// <summary>
        /// Derives the 12-digit reference number a key must belong to. The type characters at 7 and
        /// 15 choose a machine identity, and the product name's 12-digit hex value is added to it
        /// as 64-bit integers. The result is lowercase hex padded to 12 digits; a sum that carries
        /// into a 13th digit stays 13 long, and Generate_Key's length check rejects it.
        /// </summary>
        private static string GetRefNoBKLicenseKey(string Key)
        {
            string strVal = "";
            string strRefNum = "";
            try
            {
                System.Text.StringBuilder s = new System.Text.StringBuilder(Key);
                // A key shorter than 16 characters, or type characters that are not decimal
                // digits, fails here and is reported as an invalid license key.
                char[] c = new char[2] { s[7], s[15] };

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                sb.Insert(0, c[1]);
                sb.Insert(0, c[0]);
                int val = Convert.ToInt32(sb.ToString());
                if (val == 1)
                {
                    // Type 1 uses a fixed identity, so the reference depends only on the product
                    // name and the key validates on any machine.
                    strVal = "A1B2C3D4E5F6";
                }
                else if (val == 2)
                {
                    // Type 2 binds to the MAC address from GetMACAddress. If that method returns
                    // its initial text [MA], the hex parse below fails and the key is reported
                    // invalid.
                    strVal = GetMACAddress().ToUpper();
                }
                else
                {
                    //Computer Name
                    strVal = System.Environment.MachineName.Trim().ToUpper();
                    // Any other type binds to the computer name, reduced to 12 hex digits by
                    // GetHexValue.
                    strVal = GetHexValue(strVal);
                }
                string pNameHex = GetHexValue(ProductName);
                // Both values are at most 12 hex digits, well inside Int64; for example
                // 000000003D01 + 000000000010 = 3D11, padded to 000000003d11.
                Int64 iAdd = Convert.ToInt64(pNameHex, 16) + Convert.ToInt64(strVal, 16);
                strRefNum = Convert.ToString(iAdd, 16);
                strRefNum = strRefNum.PadLeft(12, '0');
            }
            catch
            {
                throw new System.Exception("Invalid License Key.");
            }
            return strRefNum;
        }
        /// <summary>
        /// Returns an adapter's physical address without separators. It tries the .NET network API
        /// first and WMI second, swallows errors in either, and returns its initial text when
        /// neither yields an address.
        /// </summary>
        private static string GetMACAddress()
        {
            //Use Network
            string strMACAddress = "[MA]";
            try
            {
                IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                if (nics != null && nics.Length > 0)
                {
                    foreach (NetworkInterface adapter in nics)
                    {
                        IPInterfaceProperties properties = adapter.GetIPProperties();
                        // The first adapter whose type is Ethernet wins, in the order the system
                        // lists them; wireless and other adapter types are skipped.
                        if (adapter.NetworkInterfaceType.ToString() == "Ethernet")
                        {
                            strMACAddress = adapter.GetPhysicalAddress().ToString();
                            //Remove unwanted charracters from MAC Address
                            strMACAddress = strMACAddress.Replace("-", "");
                            strMACAddress = strMACAddress.Replace(":", "");
                            return strMACAddress;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            //use WMI
            try
            {
                // The WMI pass takes the MacAddress of the first IP-enabled configuration, but
                // only while strMACAddress is empty. Each object it visits is disposed.
                ManagementClass managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    if (strMACAddress == string.Empty && (bool)managementObject["IPEnabled"])                     // only return MAC Address from first card  
                    {
                        strMACAddress = managementObject["MacAddress"].ToString();
                        managementObject.Dispose();
                        break;
                    }
                    managementObject.Dispose();
                }
                // WMI reports addresses with colon separators, which are removed here as in the
                // first pass.
                strMACAddress = strMACAddress.Replace("-", "");
                strMACAddress = strMACAddress.Replace(":", "");
                return strMACAddress;
            }
            catch
            {
            }
            return strMACAddress;
        }
        /// <summary>
        /// Replaces the installed key. It requires an existing file and takes the product name from
        /// it, derives the reference number for the new key on this machine and, if the key
        /// validates, rewrites the file. The file is written from LKey, so callers must pass LKey
        /// as key, as UpdateLicenseKey does.
        /// </summary>
        protected static bool UpdateBKLicenseKey(string key)
        {
            try
            {
                if (System.IO.File.Exists(FilePath))
                {
                    FileStream fileStream = new FileStream(FilePath, FileMode.Open);
                    StreamReader sr = new StreamReader(fileStream);
                    string fileData = sr.ReadToEnd();
                    sr.Close();
                    fileStream.Close();

                    byte[] bytes = Convert.FromBase64String(fileData);
                    string decodedText = Encoding.ASCII.GetString(bytes);
                    string[] sContent = decodedText.Split(new string[] { seperator }, StringSplitOptions.RemoveEmptyEntries);
                    if (sContent == null || sContent.Length < 2)
                    {
                        throw new System.Exception("Installed License key is corrupted. Please contact your vendor.");
                    }
                    string strRefNumber = sContent[0];
                    string PName = sContent[2];
                    ProductName = PName;
                    string strRefNumTemp = GetRefNoBKLicenseKey(key);

                    // The type characters are removed only after the reference has been derived
                    // from them.
                    key = key.Remove(15, 1);
                    key = key.Remove(7, 1);
                    if (IsValidKey(key, strRefNumTemp))
                    {
                        InstallLicense(LKey, strRefNumTemp);
                        return true;
                    }
                    return false;
                }
                else
                {
                    // Updating needs an installed license; without the file this fails and never
                    // falls back to the install dialog.
                    MessageBox.Show("Error while updating License Key. License Key file not found.");
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error while updating License Key. \n " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Shows the update dialog and passes the resulting LKey to UpdateBKLicenseKey; an empty
        /// LKey returns false without touching the file.
        /// </summary>
        public static bool UpdateLicenseKey()
        {
            

            frmUpdateLicense frmLicensekey = new frmUpdateLicense();
            frmLicensekey.ShowDialog();

            if (LKey == "")
                return false;
            return UpdateBKLicenseKey(LKey);
        }
    }
}
