/*
 * Drives MainForm through its named controls and compares the log with text built from the shared
 * EEPROM bytes. Also checks the supported-model test, the per-name config of controls and the
 * version in the title. The tests join the "Stand" collection to share the device folders, the
 * printer process and the config, one test at a time.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ColorRegUtil;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    [Collection("Stand")]
    public class ColorRegUtilTests
    {
        /// <summary>
        /// Opens the main window, then types each address and clicks Read; returns the log.
        /// </summary>
        static string Read(params string[] addresses)
        {
            // Show raises Load, so config and port lists are in place before the first click; the
            // form is disposed on return.
            using (MainForm form = new MainForm())
            {
                form.Show();
                foreach (string address in addresses)
                {
                    // PerformClick runs the handler synchronously, so the log is complete when the
                    // loop ends.
                    form.Controls["cbAddress"].Text = address;
                    ((Button)form.Controls["btnRead"]).PerformClick();
                }
                return form.Controls["tbLog"].Text;
            }
        }

        static string Values()
        {
            // Four bytes from offset 0xBC become spaced hex. With byte i = i*7+3 mod 256, offset
            // 188 gives 1319 mod 256 = 39, so the text is "27 2E 35 3C".
            string reg = string.Join(" ", Stand.Eeprom.Skip(0xBC).Take(4).Select(b => b.ToString("X2")));
            // The two mode bytes at 0xFA and 0xFB are joined without a space: 250 gives 0xD9 and
            // 251 gives 0xE0, so the mode is "D9E0".
            string mode = Stand.Eeprom[0xFA].ToString("X2") + Stand.Eeprom[0xFB].ToString("X2");
            return "Model: CR-840\r\nStatus: READY\r\nColor registration mode: " + mode + "\r\nColor registration: " + reg + "\r\n";
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReadShowsModelStatusAndColorRegistration(bool usb)
        {
            // The port name and the loopback address reach the same device, so both runs must give
            // the identical log.
            string log = Read(usb ? Stand.USB001 : Stand.Address);
            Assert.Equal(Values(), log);
        }

        [Fact]
        public void ReadRefusesAnUnsupportedModelBeforeAskingForColorRegistration()
        {
            // A length of 0 means no waiting; the call only clears what USB002 received earlier,
            // so the later read holds only this test's bytes.
            Stand.Received("USB002", 0);
            Assert.Equal("Model: LX-100\r\nStatus: READY\r\nModel is not supported: LX-100\r\n", Read("USB002"));
            string received = Encoding.ASCII.GetString(Stand.Received("USB002", 0));
            Assert.Contains("@PJL INFO ID", received);
            Assert.DoesNotContain("OKIDUMP", received);
        }

        [Fact]
        public void ReadLogsAnErrorForAnEmptyAddressAndStaysUsable()
        {
            // The empty address fails first and logs an error; the second read in the same form
            // must still log the full values.
            string log = Read("", Stand.Address);
            Assert.StartsWith("Error: ", log);
            Assert.EndsWith(Values(), log);
        }

        [Fact]
        public void ModelIsSupportedWhenAListedEntryContainsIt()
        {
            Assert.True(ConfigXml.ModelIsSupported("CR-840"));
            // A shorter, lower-case string counts, so the match is a case-insensitive containment
            // in a listed entry.
            Assert.True(ConfigXml.ModelIsSupported("cr-84"));
            Assert.False(ConfigXml.ModelIsSupported("LX-100"));
            Assert.False(ConfigXml.ModelIsSupported(""));

            string models = ConfigXml.Get("models");
            // Without the models attribute, a real model throws, but null still answers false, so
            // null is refused before the list is read.
            ConfigXml.xd.DocumentElement.RemoveAttribute("models");
            try
            {
                Assert.Throws<ApplicationException>(() => ConfigXml.ModelIsSupported("CR-840"));
                Assert.False(ConfigXml.ModelIsSupported(null));
            }
            finally
            {
                // Restores the attribute so later tests in the collection see the full model list.
                ConfigXml.xd.DocumentElement.SetAttribute("models", models);
            }
        }

        [Fact]
        public void SetControlsAppliesTextAndTooltipByName()
        {
            // The address box keeps its own text but gets a tooltip; an unlisted name is left
            // untouched with no tooltip.
            Control address = new ComboBox { Name = "cbAddress", Text = "kept" };
            Control read = new Button { Name = "btnRead" };
            Control other = new Button { Name = "other", Text = "kept" };
            ToolTip tt = new ToolTip();
            ConfigXml.SetControls(new[] { address, read, other }, tt);
            Assert.Equal("kept", address.Text);
            Assert.Equal(Config("cbAddress", "tooltip"), tt.GetToolTip(address));
            Assert.Equal(Config("btnRead", "text"), read.Text);
            Assert.Equal(Config("btnRead", "tooltip"), tt.GetToolTip(read));
            Assert.Equal("kept", other.Text);
            Assert.Equal("", tt.GetToolTip(other));
        }

        static string Config(string control, string attribute)
        {
            // Reads the named attribute of the config's control element with that name.
            return ConfigXml.xd.SelectSingleNode("//control[@name='" + control + "']/@" + attribute).Value;
        }

        [Fact]
        public void TitleShowsTheInstalledVersionFromTheRegistry()
        {
            // Writing under HKLM needs administrator rights; the key name must match the one
            // WinRegUtil reads.
            string sKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{97097f81-b72e-4016-be9f-0c2da746acc0}";
            // Checked first, so the value read afterwards is certain to be the one this test sets.
            Assert.Null(WinRegUtil.ReadStr("DisplayVersion"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sKey))
            {
                key.SetValue("DisplayVersion", "2.1.0");
            }
            try
            {
                Assert.Equal("2.1.0", WinRegUtil.ReadStr("DisplayVersion"));
                Assert.Null(WinRegUtil.ReadStr("Publisher"));
                using (MainForm form = new MainForm())
                {
                    form.Show();
                    // The title is the configured text, a space, then the version.
                    Assert.Equal(ConfigXml.Get("title") + " 2.1.0", form.Text);
                }
            }
            finally
            {
                // Deleting the whole key tree keeps later runs starting from a missing version.
                Registry.LocalMachine.DeleteSubKeyTree(sKey);
            }
        }
    }
}
