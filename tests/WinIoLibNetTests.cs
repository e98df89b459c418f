/*
 * Exercises the WinIoLibNet classes against the Stand devices. Transport tests run once over TCP
 * to the loopback address and once over USB001, expecting the same bytes. Covers write/read round
 * trips, read-ahead by DataAvailable, file sends with queue pausing, split writes, port discovery
 * and device ID fields. Also covers the retry helpers, for a long reply, an unanswered command and
 * a busy device. Each test clears the received file, or restores paused queues and the busy file,
 * so later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using WinIoLibNet;
using Xunit;

namespace Tests
{
    [Collection("Stand")]
    public class WinIoLibNetTests
    {
        /// <summary>
        /// Each reply is the echoed command, CR LF, the data, CR LF and a form feed; WriteRead must
        /// return both replies in order.
        /// </summary>
        const string InfoReply = "@PJL INFO ID\r\n\"CR-840\"\r\n\f";
        const string StatusReply = "@PJL INFO STATUS\r\nCODE=10001\r\nDISPLAY=\"READY\"\r\nONLINE=TRUE\r\n\f";

        static string Address(bool usb)
        {
            // Both addresses lead to the USB001 device folder, so one set of assertions serves
            // both transports.
            return usb ? Stand.USB001 : Stand.Address;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WriteReadAnswersFromTheDevice(bool usb)
        {
            using (PJLcomm pjl = new PJLcomm(Address(usb)))
            {
                Assert.Equal(InfoReply + StatusReply, pjl.WriteRead("@PJL INFO ID\r\n@PJL INFO STATUS"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DataAvailableTellsOfAWaitingReply(bool usb)
        {
            using (PJLcomm pjl = new PJLcomm(Address(usb)))
            {
                Assert.False(pjl.DataAvailable);
                // The command is framed by PJLESC on both sides and sent raw, without reading.
                pjl.WriteBytes(Encoding.ASCII.GetBytes(PJLcomm.PJLESC + "@PJL INFO ID\r\n" + PJLcomm.PJLESC));
                // Polls up to 50 times 100 ms, so up to 5 s, for a reply to arrive.
                for (int i = 0; i < 50 && !pjl.DataAvailable; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(pjl.DataAvailable);
                // The bytes that DataAvailable read ahead come first.
                Assert.Equal(InfoReply, pjl.Read(null, null));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WriteFileSendsTheWholeFileAndResumesTheQueuesItPaused(bool usb)
        {
            string file = Path.GetTempFileName();
            // Bytes cycle through 0 to 250, so a lost or reordered block shows in the comparison.
            byte[] job = Enumerable.Range(0, 10000).Select(i => (byte)(i % 251)).ToArray();
            File.WriteAllBytes(file, job);
            string empty = Path.GetTempFileName();
            // Clears earlier received bytes so the later check sees only this job.
            Stand.Received(Stand.USB001, 0);
            // Queue B is paused beforehand, so WriteFile must resume only the queue it paused
            // itself and leave Queue B paused.
            WinIoLibPinvoke.IOLib_PausePrinter("Queue B");
            try
            {
                using (PJLcomm pjl = new PJLcomm(Address(usb)))
                {
                    // An empty file sends nothing and has no port to close.
                    pjl.WriteFile(empty);
                    pjl.WriteFile(file);
                    // Both counters must reach the full 10000 bytes.
                    Assert.Equal(job.Length, pjl.lWriteFileTotalBytes);
                    Assert.Equal(job.Length, pjl.lWriteFileBytesSent);
                }
                // Waits up to 5 s for all 10000 bytes to land before comparing.
                Assert.Equal(job, Stand.Received(Stand.USB001, job.Length));
                Assert.False(WinIoLibPinvoke.IOLib_IsPrinterPaused("Queue A"));
                Assert.True(WinIoLibPinvoke.IOLib_IsPrinterPaused("Queue B"));
            }
            finally
            {
                // Resumes Queue B so later tests start with both queues running.
                WinIoLibPinvoke.IOLib_ResumePrinter("Queue B");
                File.Delete(file);
                File.Delete(empty);
            }
        }

        [Fact]
        public void WritePartsKeepThePortsQueuesPausedUntilTheEnd()
        {
            USBcomm comm = new USBcomm();
            comm.Connect(Stand.USB001, 9100, 5, true);
            // Both queues of the port stay paused from here through every WritePart until
            // EndWriteParts resumes them.
            comm.BeginWriteParts();
            Assert.True(WinIoLibPinvoke.IOLib_IsPrinterPaused("Queue A"));
            Assert.True(WinIoLibPinvoke.IOLib_IsPrinterPaused("Queue B"));
            comm.WritePart(new byte[] { 1, 2, 3 });
            comm.EndWriteParts();
            Assert.False(WinIoLibPinvoke.IOLib_IsPrinterPaused("Queue A"));
            Assert.False(WinIoLibPinvoke.IOLib_IsPrinterPaused("Queue B"));
            Assert.Equal(new byte[] { 1, 2, 3 }, Stand.Received(Stand.USB001, 3));
        }

        [Fact]
        public void DiscoveryFindsThePortsAndTheirNames()
        {
            // Discover maps each port name to its device path; Name2Path and Path2Name convert
            // between them, and an unknown name gives null.
            Dictionary<string, string> ports = USBports.Discover();
            Assert.Equal(new[] { "USB001", "USB002" }, USBports.EnumPorts().OrderBy(s => s));
            Assert.Equal(Path.Combine(Stand.Devices, "USB001"), USBports.Name2Path("USB001"));
            Assert.Equal("USB001", USBports.Path2Name(ports["USB001"]));
            Assert.Null(USBports.Name2Path("USB099"));

            List<string> files = new List<string>();
            Assert.True(WinIoLib.DiscoverFiles(WinIoLibNetPortType.USB, ref files));
            // DiscoverFiles must find the same paths as Discover, in any order.
            Assert.Equal(ports.Values.OrderBy(s => s), files.OrderBy(s => s));
        }

        [Fact]
        public void DeviceIdFieldsTellTheMakerAndCommandSet()
        {
            DeviceID id = new DeviceID("USB001");
            // response keeps the raw device ID text unchanged.
            Assert.Equal("MFG:VELROTRO;MDL:CR-840;CMD:PJL,PCL;", id.response);
            Assert.Equal("VELROTRO", id.Manufacturer);
            Assert.Equal("CR-840", id.Model);
            Assert.True(id.IsVELROTRO);
            Assert.True(id.HasPJL);

            // Long field names count as the short ones.
            DeviceID other = new DeviceID("USB002");
            Assert.Equal("OTHERCO", other.Manufacturer);
            // USB002 spells the fields MANUFACTURER and COMMAND SET, yet they fill the same
            // properties.
            Assert.Equal("PCL", other.CommandSet);
            Assert.False(other.IsVELROTRO);
            Assert.False(other.HasPJL);

            // A port without a device folder throws rather than giving empty fields.
            Assert.Throws<ApplicationException>(() => new DeviceID("USB099"));
        }

        [Fact]
        public void WriteReadPJLWithRetryGathersAReplyLongerThanItsFirstBuffer()
        {
            // SIZE H00002000 is 8192 bytes, the whole EEPROM, so the hex reply runs near 24 KB and
            // needs more than one read.
            string cmd = "@PJL OKIDUMP LOCATION=PUEEP ADDRESS=H00000000 SIZE=H00002000 TYPE=ASCIIBYTE";
            string sResponse;
            WinIoLibNetFxStatus status = WinIoLib.WriteReadPJLWithRetry(USBports.Name2Path("USB001"), WinIoLibNetPortType.USB, cmd + "\r\n", 5, 10, out sResponse);
            Assert.Equal(WinIoLibNetFxStatus.Success, status);
            string hex = string.Join(" ", Stand.Eeprom.Select(b => b.ToString("X2")));
            // The reply is the echo, all 8192 bytes as spaced hex, then CR LF and a form feed.
            Assert.Equal(cmd + "\r\n" + hex + "\r\n\f", sResponse);

            // A last command that is not answered fails after the empty reads, not the whole wait.
            DateTime start = DateTime.Now;
            // A PJL SET command has no reply, so the call fails once reads come back empty.
            status = WinIoLib.WriteReadPJLWithRetry(USBports.Name2Path("USB001"), WinIoLibNetPortType.USB, cmd + "\r\n@PJL SET COPIES=1\r\n", 5, 20, out sResponse);
            Assert.Equal(WinIoLibNetFxStatus.Fail, status);
            // The 10 s bound shows that the call ends early instead of using up its full retries.
            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void WriteReadPJLInternalExAnswersThroughAnOpenPort()
        {
            string sResponse;
            Assert.True(WinIoLib.WriteReadPJLInternalEx("USB001", PJLcomm.PJLESC + "@PJL INFO STATUS\r\n" + PJLcomm.PJLESC, out sResponse));
            // Trailing NUL bytes are trimmed before comparing.
            Assert.Equal(StatusReply, sResponse.TrimEnd('\0'));
        }

        [Fact]
        public void WritePortWithRetryGivesUpOnABusyDevice()
        {
            string busy = Stand.DeviceFile(Stand.USB001, "busy");
            // An empty busy file in the device folder makes USB001 report itself as busy.
            File.WriteAllText(busy, "");
            Stand.Received(Stand.USB001, 0);
            try
            {
                WinIoLibNetFxStatus status = WinIoLib.WritePortWithRetry(USBports.Name2Path("USB001"), WinIoLibNetPortType.USB, new byte[] { 1 }, 1, 300, 100);
                Assert.Equal(WinIoLibNetFxStatus.DeviceIsBusy, status);
                // Nothing may reach the device, and Queue A must not be left paused by the refused
                // write.
                Assert.Empty(Stand.Received(Stand.USB001, 0));
                Assert.False(WinIoLibPinvoke.IOLib_IsPrinterPaused("Queue A"));
            }
            finally
            {
                // Removes the busy file so later tests can write to USB001 again.
                File.Delete(busy);
            }
        }
    }
}
