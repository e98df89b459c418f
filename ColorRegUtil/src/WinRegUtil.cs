using Microsoft.Win32;

namespace ColorRegUtil
{
    class WinRegUtil
    {
        static string RegistryUninstallSubKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{97097f81-b72e-4016-be9f-0c2da746acc0}";
        /// <summary>
        /// Returns one value from this product's uninstall entry under HKLM, or null when the key
        /// or value is absent.
        /// </summary>
        public static string ReadStr(string name)
        {
            // The local machine's HKLM, which also works under Mono; the root key is never closed
            // here.
            RegistryKey keyRoot = Registry.LocalMachine;
            RegistryKey key = keyRoot.OpenSubKey(RegistryUninstallSubKeyPath);
            if (key == null)
            {
                return null;
            }
            object value = key.GetValue(name);
            key.Close();
            if (value != null)
            {
                return value.ToString();
            }
            return null;
        }
    }
}
