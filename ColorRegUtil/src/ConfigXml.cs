/*
 * Reads settings from config.xml, loaded on first access and cached in one static document that
 * every member shares. Root-element attributes act as named settings. Elements named control,
 * matched by control name, supply text and tooltips for Windows Forms controls. The
 * comma-separated models attribute decides which model strings are supported.
 */
using System;
using System.Net.Sockets;
using System.Xml;
using System.Windows.Forms;

namespace ColorRegUtil
{
    class ConfigXml : WBase
    {
        static XmlDocument _xd;
        private ConfigXml()
        {
        }

        public static XmlDocument xd
        {
            get
            {
                if (_xd == null)
                {
                    _xd = new XmlDocument();
                    // With no resolver, Load does not fetch external entities or DTDs that the
                    // file references.
                    _xd.XmlResolver = null;
                    // A relative path, so the file is resolved against the process's current
                    // directory.
                    _xd.Load("config.xml");
                }

                return _xd;
            }
        }

        public static bool Has(string name)
        {
            return xd.DocumentElement.HasAttribute(name);
        }

        public static string Get(string name)
        {
            // A missing attribute yields an empty string, so callers that need to tell missing
            // from empty use Has or GetN.
            return xd.DocumentElement.GetAttribute(name);
        }

        public static string GetN(string name)
        {
            if (!Has(name))
            {
                return null;
            }

            return Get(name);
        }

        public static void SetText(Control ctr, string name)
        {
            if (Has(name))
            {
                ctr.Text = Get(name);
            }
        }

        public static void SetControl(Control ctr, ToolTip tt)         
        {
            // The "//" query searches the whole document, and the first matching control element
            // wins.
            XmlElement e = (XmlElement)xd.DocumentElement.SelectSingleNode("//control[@name='" + ctr.Name + "']");
            // Controls with no matching element keep their current text and tooltip.
            if (e == null)
            {
                return;
            }

            if (e.HasAttribute("text"))
            {
                ctr.Text = e.GetAttribute("text");
            }

            if (e.HasAttribute("tooltip"))
            {
                tt.SetToolTip(ctr, e.GetAttribute("tooltip"));
            }
        }

        public static void SetControls(Control[] ctrls, ToolTip tt)
        {
            foreach (Control ctr in ctrls)
            {
                SetControl(ctr, tt);
            }
        }

        /// <summary>
        /// Each models entry that contains the given model, ignoring case, counts as a match. With
        /// models="ABC-100,XYZ", the model "abc" returns true. An entry is not trimmed, but " XYZ"
        /// still contains "xyz".
        /// </summary>
        public static bool ModelIsSupported(string model)
        {
            if (string.IsNullOrEmpty(model))
            {
                return false;
            }

            string s = GetN("models");
            if (string.IsNullOrEmpty(s))
            {
                // A missing or empty models attribute is treated as a configuration error rather
                // than as "nothing supported".
                throw new ApplicationException("'models' missing in Config.xml");                
            }

            string[] ss = s.Split(',');
            foreach (string m in ss)
            {
                if (m.IndexOf(model, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
