/*
 * Reads a device ID string for a named USB port through the native library and splits it into
 * key/value pairs. The constructor resolves the name to a device path, queries the device, then
 * parses the reply, so every property reads a filled dictionary. Each property tries a long key
 * and then a short key, and HasPJL looks for PJL in the comma-separated command set.
 */
using System;
using System.Collections.Generic;

namespace WinIoLibNet
{
    public class DeviceID
    {
        public string response;
        public ParsedDictionary parsed;

        public class ParsedDictionary : Dictionary<string, string>
        {
            /// <summary>
            /// Returns null for an absent key, where the indexer would throw, so callers can chain
            /// fallbacks. Keys match case-sensitively.
            /// </summary>
            public string GetValOrNull(string name)
            {
                if (!this.ContainsKey(name))
                {
                    return null;
                }
                else
                {
                    return this[name];
                }
            }
            public string GetValOrNull(string name1, string name2)
            {
                return GetValOrNull(name1) ?? GetValOrNull(name2);
            }
        };
        

        public DeviceID(string port)
        {
            var devicePath = USBports.Name2Path(port);
            if (devicePath == null) throw new System.ApplicationException("Unknown USB port: " + port);

            WinIoLibNetFxStatus status = WinIoLib.QueryDeviceID(devicePath, out response);
            if (status != WinIoLibNetFxStatus.Success) throw new System.ApplicationException(status.ToString());
            Parse();
        }

        /// <summary>
        /// Splits on ';', then splits each record at its first ':'. For example,
        /// "MFG:M1;CMD:PJL,PCL;" gives MFG=M1 and CMD=PJL,PCL. Records with no colon, or that start
        /// with one, are dropped, and a repeated key keeps its last value.
        /// </summary>
        private void Parse()
        {
            parsed = new ParsedDictionary();
            string data = response;
            foreach (string rec in data.Split(new char[] { ';' }))
            {
                var i = rec.IndexOf(':');
                if (i > 0)
                {
                    var name = rec.Substring(0, i);
                    var val = rec.Substring(i + 1);
                    parsed[name] = val;
                }
            }
        }

        public string Manufacturer { get { return parsed.GetValOrNull("MANUFACTURER", "MFG"); } }
        public string Model { get { return parsed.GetValOrNull("MODEL","MDL"); } }
        public string CommandSet { get { return parsed.GetValOrNull("COMMAND SET","CMD"); } }

        public bool IsVELROTRO { get { return !string.IsNullOrEmpty(Manufacturer) && Manufacturer.StartsWith("VELROTRO", StringComparison.InvariantCultureIgnoreCase); } }
        public bool HasPJL { get { return ValuesInclude(CommandSet, "PJL") ; } }

        /// <summary>
        /// Each comma-separated item must match exactly, ignoring case, and no item is trimmed. So
        /// "PJL,PCL" includes "pjl", but " PJL" does not match.
        /// </summary>
        private bool ValuesInclude(string values, string value)
        {
            if (string.IsNullOrEmpty(values)) return false;
            foreach (string item in values.Split(new char[] { ',' }))
            {
                if (string.Compare(value, item, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }

    }
}
