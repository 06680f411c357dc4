/*
 * Static helpers shared across the application: regex checks for letter and number strings, a
 * Windows file-name check, spreadsheet-style column lettering, window-menu and z-order queries
 * through WindowsAPIs, and a hardware-derived product key with a matching activation key. The
 * product key is built from motherboard, volume and CPU identifiers plus two config settings, then
 * cached in a static field, so every later read in the process returns the same string.
 * GenerateActivationKey reduces such a key to a six-digit code using only its digits. The
 * requested file list is a static store that only grows as paths are assigned.
 */
using System;
using System.Text;
using System.IO;
using System.Management;
using System.Collections;
using System.Configuration;
using System.Windows.Forms;

namespace Prinetix.SharedLibrary.General
{
    public static class General
    {
        /// <summary>
        /// Cache for GenerateProductKey; while it is null or empty the key is recomputed on the
        /// next read.
        /// </summary>
        private static string productKey = string.Empty;
        /// <summary>
        /// Backing list for GetRequestedFileList; the setter appends rather than replaces, so
        /// repeated assignments accumulate paths.
        /// </summary>
        private static ArrayList requestedFileList = new ArrayList();
        public static string ReportingTempPath
        {
            get
            {
                // Path.GetTempPath already ends with a separator, so the result is a SELVEZA
                // subfolder path that also ends with one; nothing here creates the folder.
                return Path.GetTempPath() + "SELVEZA" + Path.DirectorySeparatorChar;
            }
        }
        public static string[] GetRequestedFileList
        {
            get
            {
                // Returns a new array each time, so callers that change it do not change the
                // stored list.
                return GetStringArray(requestedFileList);
            }
            set
            {
                // Each path is appended after the existing entries, with no duplicate filtering; a
                // null array throws when the loop starts.
                foreach (string path in value)
                {
                    requestedFileList.Add(path);
                }
            }
        }

        public static string[] GetStringArray(System.Collections.ArrayList list)
        {
            // Throws InvalidCastException if any element is not a string.
            return (string[])list.ToArray(typeof(String));
        }

    #region Text Utilities

        public static bool IsAlpha(string strToCheck)
        {
            // The pattern looks for any character outside ASCII letters, so a match means failure;
            // an empty string has no such character and counts as alphabetic.
            System.Text.RegularExpressions.Regex objAlphaPattern = new System.Text.RegularExpressions.Regex("[^a-zA-Z]");
            return !objAlphaPattern.IsMatch(strToCheck);
        }

        public static bool IsAlphaNumeric(string strToCheck)
        {
            // Same negated-class approach as IsAlpha with digits added, so "" also returns true
            // here.
            System.Text.RegularExpressions.Regex objAlphaNumericPattern = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9]");
            return !objAlphaNumericPattern.IsMatch(strToCheck);
        }

        public static bool IsNaturalNumber(String strNumber)
        {
            System.Text.RegularExpressions.Regex objNotNaturalPattern = new System.Text.RegularExpressions.Regex("[^0-9]");
            System.Text.RegularExpressions.Regex objNaturalPattern = new System.Text.RegularExpressions.Regex("0*[1-9][0-9]*");
            // The first pattern rejects anything but digits, and the second, being unanchored,
            // only needs one nonzero digit somewhere: "007" passes, while "000" and "" fail.
            return !objNotNaturalPattern.IsMatch(strNumber) && objNaturalPattern.IsMatch(strNumber);
        }

        public static bool IsWholeNumber(String strNumber)
        {
            System.Text.RegularExpressions.Regex objWholeNumberPattern = new System.Text.RegularExpressions.Regex("[^0-9]");
            // Digits only, with no minimum length, so both "" and "000" count as whole numbers.
            return !objWholeNumberPattern.IsMatch(strNumber);
        }

        public static bool IsInteger(String strNumber)
        {

            System.Text.RegularExpressions.Regex objNotIntPattern = new System.Text.RegularExpressions.Regex("[^0-9-]");
            System.Text.RegularExpressions.Regex objIntPattern = new System.Text.RegularExpressions.Regex("^-[0-9]+$|^[0-9]+$");

            // The anchored alternatives allow one optional leading minus followed by at least one
            // digit: "-12" passes, while "1-2", "-" and "" fail.
            return !objNotIntPattern.IsMatch(strNumber) && objIntPattern.IsMatch(strNumber);

        }

        public static bool IsPositiveNumber(String strNumber)
        {

            System.Text.RegularExpressions.Regex objNotIntPattern = new System.Text.RegularExpressions.Regex("[^0-9.]");
            System.Text.RegularExpressions.Regex objIntPattern = new System.Text.RegularExpressions.Regex("^[.][0-9]+$|[0-9]*[.]*[0-9]+$");
            System.Text.RegularExpressions.Regex objTwoDotPattern = new System.Text.RegularExpressions.Regex("[0-9]*[.][0-9]*[.][0-9]*");

            // The string must end in a digit, contain only digits and dots, and have no second
            // dot: "3", ".5" and "2.75" pass, "5." and "1.2.3" fail, and "0" passes because no
            // sign or zero test is made.
            return !objNotIntPattern.IsMatch(strNumber) && objIntPattern.IsMatch(strNumber) && !objTwoDotPattern.IsMatch(strNumber);

        }

        public static bool IsNumber(String strNumber)
        {
            System.Text.RegularExpressions.Regex objNotIntPattern = new System.Text.RegularExpressions.Regex("[^0-9.-]");
            System.Text.RegularExpressions.Regex objTwoDotPattern = new System.Text.RegularExpressions.Regex("[0-9]*[.][0-9]*[.][0-9]*");
            System.Text.RegularExpressions.Regex objTwoMinusPattern = new System.Text.RegularExpressions.Regex("[0-9]*[-][0-9]*[-][0-9]*");
            String strValidRealPattern = "^([-]|[.]|[-.]|[0-9])[0-9]*[.]*[0-9]+$";
            String strValidIntegerPattern = "^([-]|[0-9])[0-9]*$";
            System.Text.RegularExpressions.Regex objNumberPattern = new System.Text.RegularExpressions.Regex("(" + strValidRealPattern + ")|(" + strValidIntegerPattern + ")");

            // A character filter, then rejection of two dots or two minus signs, then an anchored
            // real or integer shape: "-3.5", ".5" and "42" pass, while "1.2.3" and "1-2" fail.
            return !objNotIntPattern.IsMatch(strNumber) && !objTwoDotPattern.IsMatch(strNumber) && !objTwoMinusPattern.IsMatch(strNumber) && objNumberPattern.IsMatch(strNumber);

        }

        /// <summary>
        /// Accepts a DateTime value directly, or a string that DateTime.TryParse reads under the
        /// current culture; null and every other type give false.
        /// </summary>
        public static bool IsDate(object Expression)
        {
            if (Expression != null)
            {
                if (Expression is DateTime)
                {
                    return true;
                }
                if (Expression is string)
                {
                    try
                    {
                        DateTime TestDate;
                        return DateTime.TryParse((string)Expression, out TestDate);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps only characters Char.IsDigit accepts and drops all others, so "A1-B2" becomes
        /// "12".
        /// </summary>
        public static string RemoveChars(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
                if (Char.IsDigit(c))
                    sb.Append(c);
            return sb.ToString();
        }

        #endregion

        #region file opertions

        public static bool IsValidFileName(String fileName)
        {
            // The 260 limit applies to the file-name part returned by Path.GetFileName, not to the
            // whole path.
            if (fileName == null || fileName.Length == 0 || Path.GetFileName(fileName).Length >= 260)
                return false;
            foreach (char c in Path.GetInvalidPathChars())
            {
                if (fileName.IndexOf(c) >= 0)
                    return false;
            }
            // Wildcards are rejected separately from the invalid path characters checked above.
            if (fileName.IndexOf('?') >= 0 || fileName.IndexOf('*') >= 0)
                return false;
            // A colon is allowed only as a drive separator after one leading letter:
            // "C:\data\x.tif" passes, "C:\a:b" fails.
            if (!System.Text.RegularExpressions.Regex.IsMatch(fileName, "^(([a-zA-Z]:)|.)[^:]*$"))
                return false;

            string fn = Path.GetFileNameWithoutExtension(fileName);
            if (fn != null)
            {
                fn = fn.ToUpper();
                // Reserved device names are compared after ToUpper on the name without its
                // extension, so "con.txt" and "Nul" are both rejected.
                if (fn == "CON" ||
                fn == "PRN" ||
                fn == "AUX" ||
                fn == "NUL")
                    return false;
            }

            // Only four-character names supply a last character, so COM1 to COM9 and LPT1 to LPT9
            // are rejected while COM0 and LPT0 pass; longer names such as COMMAND get '\0' and
            // pass.
            char lastChar = (fn.Length == 4) ? fn[3] : '\0';
            if (fn.StartsWith("COM") || fn.StartsWith("LPT"))
                return (!Char.IsDigit(lastChar) || (lastChar == '0'));
            return true;
        }

        #endregion

        /// <summary>
        /// Converts a 1-based number to spreadsheet-style column letters: 1 gives "A", 26 gives
        /// "Z", and 28 gives integer 1 and remainder 1, so the recursion yields "A" + "B" = "AB"; 0
        /// yields "".
        /// </summary>
        public static string Numeric2Character(int number)
        {
            string str = string.Empty;
            int integer = (number - 1) / 26;
            int remainder = (number - 1) % 26;
            if (integer != 0)
            {
                str += Numeric2Character(integer);
            }
            if (number > 0)
            {
                // Adding 65 maps remainder 0..25 onto 'A'..'Z'.
                str += (char)(remainder + 65);
            }

            return str;
        }

        public static void RemoveCloseButton(Form frm)
        {
            // Removes the last two items of the form's system menu by position, which in the
            // standard window menu are Close and the separator above it, then redraws the menu
            // bar.
            IntPtr hMenu = WindowsAPIs.WindowsInvoke.GetSystemMenu(frm.Handle, false);
            if (hMenu != IntPtr.Zero)
            {
                int n = WindowsAPIs.WindowsInvoke.GetMenuItemCount(hMenu);
                if (n > 0)
                {
                    // The last item goes first, so position n - 2 still refers to the same item
                    // when it is removed next.
                    WindowsAPIs.WindowsInvoke.RemoveMenu(hMenu, (uint)(n - 1), WindowsAPIs.WindowsInvoke.MF_BYPOSITION | WindowsAPIs.WindowsInvoke.MF_REMOVE);
                    WindowsAPIs.WindowsInvoke.RemoveMenu(hMenu, (uint)(n - 2), WindowsAPIs.WindowsInvoke.MF_BYPOSITION | WindowsAPIs.WindowsInvoke.MF_REMOVE);
                    WindowsAPIs.WindowsInvoke.DrawMenuBar(frm.Handle);
                }
            }
        }

         #region Product Key License Generation
        public static string GenerateProductKey
        {
            get
            {
                // Returns the cached key; the hardware queries below run only on the first
                // successful read.
                if (!string.IsNullOrEmpty(productKey))
                    return productKey;

                string abbr = ConfigurationManager.AppSettings["Abbriviation"];
                // Falls back to "AV" unless the "Abbriviation" setting is exactly two characters;
                // the result is upper-cased either way.
                if (string.IsNullOrEmpty(abbr) || abbr.Length != 2) abbr = "AV";

                abbr = abbr.ToUpper();

                // The three identifiers are joined, then every '0' and every non-digit is removed,
                // leaving only nonzero digits.
                string ProductID = SystemInformations.MotherBoardInfo() + SystemInformations.GetVolumeSerial(string.Empty) + SystemInformations.GetCPUId();
                ProductID = ProductID.Replace("0", "");
                ProductID = General.RemoveChars(ProductID);

                int requiredZeros = 0;
                int totalLen = 10;
                // The digit string is cut or left-padded to exactly 10 characters, e.g. "471293"
                // becomes "0000471293", so padding can bring zeros back.
                if (ProductID.Length > totalLen)
                {
                    ProductID = ProductID.Substring(0, totalLen);
                }
                else
                {
                    requiredZeros = totalLen - ProductID.Length;
                    for (int i = 0; i < requiredZeros; i++)
                    {
                        ProductID = '0' + ProductID;
                    }
                }

                int versionLen = 4;
                string ver = ConfigurationManager.AppSettings["Version"];
                if (string.IsNullOrEmpty(ver) || ver.Length < 7) ver = "1.0.2.2";
                ver = ver.Replace(".", "");
                ver = ver.ToUpper();
                // A negative count skips the padding loop, and the check below then cuts a longer
                // version such as "11034" to "1103".
                requiredZeros = versionLen - ver.Length;
                for (int i = 0; i < requiredZeros; i++)
                {
                    ver = '0' + ver;
                }
                if (ver.Length > versionLen)
                {
                    ver = ver.Substring(0, versionLen);
                }
                // Key layout is 2 letters + 10 digits + 4 version characters, e.g.
                // "AV00004712931022", 16 characters in all.
                productKey = abbr + ProductID + ver;
                return productKey;
            }
        }

        public static string GenerateActivationKey(string productkey)
        {
            productkey = productkey.ToUpper();
            // Letters are dropped, so the key "AV00004712931022" becomes the 14 digits
            // "00004712931022".
            productkey = RemoveChars(productkey);
            StringBuilder finalKey = new StringBuilder();
            int i;

            // Pairs the i-th digit from the front with the i-th from the back; the worked key
            // gives "02020001437912", and with an odd digit count the middle digit is dropped.
            for (i = 0; i < productkey.Length / 2; i++)
            {
                finalKey.Append(productkey[i]);
                finalKey.Append(productkey[productkey.Length - 1 - i]);
            }

            int multiplicationFactor = 9;
            // The first digit other than 0 or 1 becomes the multiplier, here 2; if every digit is
            // 0 or 1 the multiplier stays 9.
            foreach (char c in finalKey.ToString())
            {
                if (c != '0' && c != '1')
                {
                    multiplicationFactor = int.Parse(c.ToString());
                    break;
                }

            }

            // An empty digit string throws FormatException, and more digits than Int64 can hold
            // throw OverflowException.
            Int64 value = Int64.Parse(finalKey.ToString());
            value = value * multiplicationFactor;

            string actKey = value.ToString();
            int totalLen = 6;
            // The result is cut or left-padded to six characters: 2020001437912 × 2 =
            // 4040002875824, which gives "404000".
            if (actKey.Length > totalLen)
            {
                actKey = actKey.Substring(0, totalLen);
            }
            else
            {
                int requiredZeros = totalLen - actKey.Length;
                for (i = 0; i < requiredZeros; i++)
                {
                    actKey = '0' + actKey;
                }
            }
            return actKey;
        }
         #endregion

        /// <summary>
        /// Starts at GetTopWindow(IntPtr.Zero) and repeatedly calls GetWindow with code 2, stopping
        /// at hwnd or at 0; the starting window itself is never compared, because GetWindow runs
        /// before the first test.
        /// </summary>
        public static bool IsOnTop(IntPtr hwnd)
        {
            int iHandle = WindowsAPIs.WindowsInvoke.GetTopWindow(IntPtr.Zero);
            int iHwntSubHandle;
            int iCount = 0;
            String strHwndName = String.Empty;
            while (true)
            {
                iHandle = WindowsAPIs.WindowsInvoke.GetWindow(new IntPtr(iHandle), 2);
                if (iHandle == hwnd.ToInt32())
                {
                    break;
                }
                if (iHandle == 0)
                {
                    // Reaching handle 0 before hwnd means hwnd was not found in this chain.
                    return false;
                }
                IntPtr iptIHold = new IntPtr(iHandle);
                if (WindowsAPIs.WindowsInvoke.IsWindowVisible(iptIHold))
                {
                    // Visible windows passed before hwnd are counted when GetWindowTextA returns
                    // nonzero.
                    iHwntSubHandle = WindowsAPIs.WindowsInvoke.GetWindowTextA(iptIHold, strHwndName, 255);
                    if (iHwntSubHandle != 0)
                    {
                        iCount += 1;
                    }
                }
            }
            // True only when exactly one such counted window lies before hwnd.
            if (iCount == 1)
            {
                return true;
            }
            return false;
        }
    }
}
