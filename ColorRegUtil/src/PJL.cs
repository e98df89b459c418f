/*
 * Holds PJL command texts and parses the printer's text replies. Each parser finds the echoed
 * command, skips a fixed number of characters after it and cuts the value up to a quote, a line
 * break or a fixed width. A missing echo or missing end delimiter gives null or false.
 */
using System;

namespace ColorRegUtil
{
    class PJL
    {
        public static string EscHeader = '\x1B' + "%-12345X";
        public static string InfoId = "@PJL INFO ID";
        public static string Duplex = "@PJL DINQUIRE DUPLEX";
        public static string ColorReg = "@PJL OKIDUMP LOCATION=PUEEP ADDRESS=H000000BC SIZE=H00000004 TYPE=ASCIIBYTE";
        public static string ColorRegMode = "@PJL OKIDUMP LOCATION=PUEEP ADDRESS=H000000FA SIZE=H00000002 TYPE=ASCIISHORT";
        public static string InfoStatus = "@PJL INFO STATUS";
        public static string nl = "\r\n";

        public static string ColorRegReadStart = "@PJL OKIRESOURCEREADDATA LOCATION=\"PUFACTORY:getData\"";
        /// <summary>
        /// Ends with a line feed and byte 0x06; the C, M and Y variants below differ only in the
        /// letter appended.
        /// </summary>
        public static string ColorRegRead = ColorRegReadStart + " SIZE=2 DISPLAY=\"FACTUPLD\"" + '\x0A' + '\x06';
        public static string ColorRegReadC = ColorRegRead + "K";
        public static string ColorRegReadM = ColorRegRead + "I";
        public static string ColorRegReadY = ColorRegRead + "G";

        public static bool ParseColorReg(string pjl, out string b1, out string b2, out string b3, out string b4)
        {
            int idx = pjl.IndexOf(ColorReg);
            if (idx < 0)
            {
                b4 = b1 = b2 = b3 = null;
                return false;
            }
            // Skips the echo plus two characters, then takes four two-character fields, each
            // followed by one separator, e.g. "\r\n0A 1B 2C 3D" yields 0A, 1B, 2C, 3D. Eleven
            // characters must follow the skipped pair or Substring throws.
            idx += ColorReg.Length + 2;
            b1 = pjl.Substring(idx, 2);
            b2 = pjl.Substring(idx+3, 2);
            b3 = pjl.Substring(idx+6, 2);
            b4 = pjl.Substring(idx + 9, 2);
            return true;
        }
        



        public static string ParseModel(string pjl)
        {
            if (string.IsNullOrEmpty(pjl))
            {
                return null;
            }
            int idx = pjl.IndexOf(InfoId);
            if (idx < 0)
            {
                return null;
            }
            // Skips three characters, e.g. in "@PJL INFO ID\r\n\"ABC\"" the line break and opening
            // quote, returning ABC.
            idx += InfoId.Length + 3;
            int end = pjl.IndexOf('"', idx);
            if (end < 0)
            {
                return null;
            }
            return pjl.Substring(idx, end - idx);
        }

        public static string ParseStatus(string pjl)
        {
            if (string.IsNullOrEmpty(pjl))
            {
                return null;
            }
            int idx1 = pjl.IndexOf(InfoStatus);
            if (idx1 < 0)
            {
                return null;
            }
            idx1 += InfoStatus.Length + 3;
            string strDisplay = "DISPLAY=\"";
            // The search starts after the echo, so an earlier DISPLAY field is not taken.
            int idx2 = pjl.IndexOf(strDisplay, idx1);
            if (idx2 < 0)
            {
                return null;
            }
            idx2 += strDisplay.Length;
            int end = pjl.IndexOf('"', idx2);
            if (end < 0)
            {
                return null;
            }
            return pjl.Substring(idx2, end - idx2);
        }

        public static string ParseColorRegMode(string pjl)
        {
            if (string.IsNullOrEmpty(pjl))
            {
                return null;
            }
            int idx = pjl.IndexOf(ColorRegMode);
            if (idx < 0)
            {
                return null;
            }
            idx += ColorRegMode.Length + 2;
            // A reply without a CRLF after the value gives null.
            int end = pjl.IndexOf(nl, idx);
            if (end < 0)
            {
                return null;
            }
            return pjl.Substring(idx, end - idx);
        }

    }
}
