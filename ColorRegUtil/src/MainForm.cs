/*
 * Builds a fixed-size window with an address box, a Read button and a read-only log, and talks to
 * a printer over PJL. On load it applies configured texts and tooltips, appends the registry
 * version to the title when one exists, and lists the USB ports in the address box. Read opens a
 * PJLcomm on the typed address and sends the ID and status queries in one write. It logs the model
 * and status, and stops there when the model is not supported. Otherwise it sends the color
 * registration queries and logs the mode and the four values. Each exception becomes one "Error:"
 * log line, so the window stays usable afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WinIoLibNet;

namespace ColorRegUtil
{
    /// <summary>
    /// Main window: reads model, status and color registration from the printer at the address,
    /// an IP address or a USB port name.
    /// </summary>
    class MainForm : Form
    {
        ComboBox cbAddress = new ComboBox();
        Button btnRead = new Button();
        TextBox tbLog = new TextBox();
        ToolTip toolTip = new ToolTip();

        public MainForm()
        {
            // ConfigXml.SetControls and the tests find the controls by these names, so renaming
            // one breaks both.
            cbAddress.Name = "cbAddress";
            cbAddress.SetBounds(12, 12, 270, 21);
            btnRead.Name = "btnRead";
            btnRead.Text = "Read";
            btnRead.SetBounds(292, 11, 80, 23);
            btnRead.Click += btnRead_Click;
            tbLog.Name = "tbLog";
            tbLog.Multiline = true;
            tbLog.ReadOnly = true;
            tbLog.ScrollBars = ScrollBars.Vertical;
            tbLog.SetBounds(12, 44, 360, 260);
            ClientSize = new Size(384, 316);
            Controls.AddRange(new Control[] { cbAddress, btnRead, tbLog });
            // Config and ports are applied in Load rather than here, so they take effect when the
            // form is first shown.
            Load += MainForm_Load;
        }

        void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                ConfigXml.SetControls(new Control[] { cbAddress, btnRead, tbLog }, toolTip);
                ConfigXml.SetText(this, "title");
                // When the registry value is absent, the result is null and the configured title
                // stays unchanged.
                string sVersion = WinRegUtil.ReadStr("DisplayVersion");
                if (sVersion != null)
                {
                    Text += " " + sVersion;
                }
            }
            catch (Exception ex)
            {
                wError(ex);
            }

            // This is a separate try, so the ports are still listed when applying the config above
            // failed.
            try
            {
                foreach (string sPort in USBports.EnumPorts())
                {
                    cbAddress.Items.Add(sPort);
                }
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        void btnRead_Click(object sender, EventArgs e)
        {
            try
            {
                // AddressType picks USB for a port name such as USB001, else TCP port 9100.
                using (PJLcomm pjl = new PJLcomm(cbAddress.Text))
                {
                    pjl.wEvent += w;
                    // The one reply holds both answers, each after its echoed command, and each
                    // parser picks its own part out of the whole string.
                    string sResponse = pjl.WriteRead(PJL.InfoId + PJL.nl + PJL.InfoStatus);
                    string sModel = PJL.ParseModel(sResponse);
                    w("Model: " + sModel);
                    w("Status: " + PJL.ParseStatus(sResponse));
                    // Returning inside the using still disposes pjl, and the color registration
                    // queries are never sent.
                    if (!ConfigXml.ModelIsSupported(sModel))
                    {
                        w("Model is not supported: " + sModel);
                        return;
                    }

                    sResponse = pjl.WriteRead(PJL.ColorRegMode + PJL.nl + PJL.ColorReg);
                    w("Color registration mode: " + PJL.ParseColorRegMode(sResponse));
                    string b1, b2, b3, b4;
                    // Returns false when the values are not found in the reply, and then no color
                    // registration line is logged.
                    if (PJL.ParseColorReg(sResponse, out b1, out b2, out b3, out b4))
                    {
                        w("Color registration: " + b1 + " " + b2 + " " + b3 + " " + b4);
                    }
                }
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        void w(string s)
        {
            // Each entry ends in CR LF, which is the exact layout the tests compare the log text
            // against.
            tbLog.AppendText(s + "\r\n");
        }

        // Written as WBase.wError writes errors, without the stack trace.
        void wError(Exception ex)
        {
            w("Error: " + ex.Message);
        }
    }
}
