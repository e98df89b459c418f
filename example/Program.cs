using System;
using WinIoLibNet;

namespace Example
{
    /// <summary>
    /// Lists the USB ports with their printers, then asks the printer at the address given (an IP
    /// address or a USB port name) for its ID and status.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            foreach (string sPort in USBports.EnumPorts())
            {
                DeviceID id = new DeviceID(sPort);
                Console.WriteLine(sPort + ": " + id.Manufacturer + " " + id.Model);
            }

            using (PJLcomm pjl = new PJLcomm(args[0]))
            {
                Console.WriteLine(pjl.WriteRead("@PJL INFO ID\r\n@PJL INFO STATUS"));
            }
        }
    }
}
