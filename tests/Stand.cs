using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The device folders that the tests use, as USB ports through WINIOLIB_DEVICES, and the
    /// stand-in printer answering on a loopback address at port 9100 as USB001 does. The tests
    /// share them, and the window's config.xml, in one collection that runs one test at a time.
    /// </summary>
    [CollectionDefinition("Stand")]
    public class StandCollection : ICollectionFixture<Stand>
    {
    }

    public class Stand : IDisposable
    {
        public static readonly string Devices = Path.Combine(Path.GetTempPath(), "winiolib-" + Guid.NewGuid().ToString("N"));
        public static readonly string Address = "127.0.0." + new Random().Next(2, 255);
        public static readonly byte[] Eeprom = new byte[8192];
        static Process printer;

        static Stand()
        {
            for (int i = 0; i < Eeprom.Length; i++)
            {
                Eeprom[i] = (byte)(i * 7 + 3);
            }
            Device("USB001", "MFG:VELROTRO;MDL:CR-840;CMD:PJL,PCL;", "Queue A\nQueue B\n");
            Device("USB002", "MANUFACTURER:OTHERCO;MDL:LX-100;COMMAND SET:PCL;", "");
            Environment.SetEnvironmentVariable("WINIOLIB_DEVICES", Devices);

            string dir = Path.GetDirectoryName(typeof(Stand).Assembly.Location);
            printer = Process.Start(new ProcessStartInfo(Path.Combine(dir, "printer"), Address + " 9100 " + DeviceFile(USB001, ""))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // It says so once it listens.
            printer.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            printer.Kill();
            Directory.Delete(Devices, true);
        }

        public const string USB001 = "USB001";

        public static string DeviceFile(string port, string file)
        {
            return Path.Combine(Devices, port, file);
        }

        static void Device(string port, string deviceId, string queues)
        {
            Directory.CreateDirectory(DeviceFile(port, ""));
            File.WriteAllText(DeviceFile(port, "deviceid"), deviceId);
            File.WriteAllText(DeviceFile(port, "status"), "READY\n");
            File.WriteAllBytes(DeviceFile(port, "eeprom"), Eeprom);
            File.WriteAllText(DeviceFile(port, "queues"), queues);
        }

        /// <summary>
        /// What the device has received since the last call, waiting up to 5 s for length bytes.
        /// </summary>
        public static byte[] Received(string port, long length)
        {
            string file = DeviceFile(port, "received");
            for (int i = 0; i < 50 && (File.Exists(file) ? new FileInfo(file).Length : 0) < length; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            byte[] bytes = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            File.Delete(file);
            return bytes;
        }
    }
}
