/*
 * Checks the PJL parsers against one combined reply laid out as a printer sends it, and against
 * null, empty, unrelated and cut-off replies. The class joins no collection and needs no devices.
 */
using ColorRegUtil;
using Xunit;

namespace Tests
{
    public class PjlTests
    {
        // Each reply: the echoed command, CR LF, the data, CR LF and a form feed.
        const string Reply = "@PJL INFO ID\r\n\"CR-840\"\r\n\f"
            + "@PJL INFO STATUS\r\nCODE=10001\r\nDISPLAY=\"READY\"\r\nONLINE=TRUE\r\n\f"
            + "@PJL OKIDUMP LOCATION=PUEEP ADDRESS=H000000FA SIZE=H00000002 TYPE=ASCIISHORT\r\n0001\r\n\f"
            + "@PJL OKIDUMP LOCATION=PUEEP ADDRESS=H000000BC SIZE=H00000004 TYPE=ASCIIBYTE\r\n03 FD 01 00\r\n\f";

        [Fact]
        public void ParsersReadRepliesAsAPrinterSendsThem()
        {
            string b1, b2, b3, b4;
            Assert.Equal("CR-840", PJL.ParseModel(Reply));
            Assert.Equal("READY", PJL.ParseStatus(Reply));
            // The mode stays the four-digit text from the reply, not a number.
            Assert.Equal("0001", PJL.ParseColorRegMode(Reply));
            Assert.True(PJL.ParseColorReg(Reply, out b1, out b2, out b3, out b4));
            // The values come back as the two-digit hex texts of the reply, in order.
            Assert.Equal(new[] { "03", "FD", "01", "00" }, new[] { b1, b2, b3, b4 });
        }

        [Fact]
        public void ParsersAnswerNullOrFalseForAMissingOrShortReply()
        {
            string b1, b2, b3, b4;
            // A null, an empty and an unrelated reply must each give null from every parser.
            foreach (string pjl in new[] { null, "", "@PJL ECHO\r\n\f" })
            {
                Assert.Null(PJL.ParseModel(pjl));
                Assert.Null(PJL.ParseStatus(pjl));
                Assert.Null(PJL.ParseColorRegMode(pjl));
            }
            Assert.False(PJL.ParseColorReg("@PJL ECHO\r\n\f", out b1, out b2, out b3, out b4));
            // On failure the out values are set to null.
            Assert.Null(b1);

            // Cut before the closing quote, the DISPLAY value, or the line end.
            Assert.Null(PJL.ParseModel("@PJL INFO ID\r\n\"CR-8"));
            Assert.Null(PJL.ParseStatus("@PJL INFO STATUS\r\nCODE=10001\r\n"));
            Assert.Null(PJL.ParseStatus("@PJL INFO STATUS\r\nDISPLAY=\"REA"));
            // The data line lacks its closing CR LF, so the mode is not returned.
            Assert.Null(PJL.ParseColorRegMode(PJL.ColorRegMode + "\r\n00"));
        }
    }
}
