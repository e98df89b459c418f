using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WinIoLibNet
{
    public class USBports
    {
        /// <summary>
        /// Cache of port name to device path, filled by the first lookup and replaced only by
        /// calling Discover again.
        /// </summary>
        static Dictionary<string, string> dName2Path = null;

        private USBports() { }

        /* public methods */

        public static Dictionary<string, string> Discover()
        {
            dName2Path = new Dictionary<string, string>();

            string[] files = USBports.DiscoverPorts();
            foreach (string usbDevicePath in files)
            {
                string name = USBports.Path2Name(usbDevicePath);
                if (!string.IsNullOrEmpty(name))
                {
                    // A later device path with the same name overwrites the earlier one; paths
                    // with no resolvable name are dropped.
                    dName2Path[name] = usbDevicePath;
                }
            }
            return dName2Path;
        }

        public static Dictionary<string, string> GetPorts
        {
            get
            {
                if (dName2Path == null) Discover();
                return dName2Path;
            }
        }

        public static IEnumerable<string> EnumPorts()
        {
            foreach (string item in USBports.GetPorts.Keys)
            {
                yield return item;
            }
        }
        
        public static string Name2Path(string name)
        {
            if (!GetPorts.ContainsKey(name))
            {
                return null;
            }
            return GetPorts[name];
        }

        public static string Path2Name(string usbDevicePath)
        {
            byte[] sPortName = new byte[256];
            int nResult = WinIoLibPinvoke.IOLib_PortNameFromDevicePath(usbDevicePath, (int)WinIoLibNetPortType.USB, sPortName, (uint) sPortName.Length);

            if (nResult != (int)WinIoLibNetFxStatus.Success)
            {
                return null;
            }
            string tmp = System.Text.Encoding.ASCII.GetString(sPortName);
            // Keeps the text before the first NUL, empty when the name is empty; with no NUL the
            // whole 256-character string is returned.
            int pos1 = tmp.IndexOf('\0'); // cheap way to return only the original port name character from what we get back
            if (pos1 < 0)
            {
                return tmp;
            }

            return tmp.Substring(0, pos1);
        }

        public static string[] DiscoverPorts()
        {
            IntPtr szDevicePaths = IntPtr.Zero;
            // The native call sets this value, passed by reference, to the count of paths found;
            // it is a number, not a block, so nothing is freed.
            IntPtr nResultsLength = IntPtr.Zero;

            string sToken = @"<;>";
            bool bResult = WinIoLibPinvoke.IOLib_Discovery_USB(sToken, ref szDevicePaths, ref nResultsLength);
            int iResultsLength = nResultsLength.ToInt32();

            if (bResult == true && iResultsLength > 0)
            {
                string files = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(szDevicePaths);
                // The native side allocates the path string, which is released with the COM task
                // allocator after it is copied.
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(szDevicePaths);
                // Paths are separated by the "<;>" token passed in, and empty entries are kept.
                return files.Split(new string[1] { sToken }, StringSplitOptions.None);
            }
            else
            {
                return new string[0];
            }
        }

    }
}
