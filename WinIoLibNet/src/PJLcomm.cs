using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace WinIoLibNet
{
    public class PJLcomm : WBase, IDisposable
    {
        public int iMaxWaitSec = 60;
        public int iPort = 9100;
        IPjlComm comm;

        public long lWriteFileBytesSent;
        public long lWriteFileTotalBytes;
        
        public PJLcomm(string address, WinIoLibNetPortType dType)
        {
            Connect(address, dType);
        }

        public PJLcomm(string address)
        {
            Connect(address, AddressType(address));
        }

        public void  Connect(string address, WinIoLibNetPortType dType)
        {
            // Any type other than USB falls back to TCP. iPort and iMaxWaitSec must be set before
            // this call, since they are passed on here.
            comm = dType==WinIoLibNetPortType.USB ? (IPjlComm) new USBcomm() : new P9100comm();
            comm.Connect(address, iPort, iMaxWaitSec, true);
        }

        public void Dispose()
        {
 	        comm.Dispose();
        }

        public const string PJLESC = "\u001b%-12345X";   // Required introduction and end of every PJL command.

        // PJL commands occupy the bytestream encoded as follows:
        // <ESC>%-12345X<PJLcommand>NEWLINE<ESC>%-12345X
        private string PjlMsg(string sPJL)
        {
            // Example: "@PJL INFO ID" is sent as ESC%-12345X@PJL INFO ID CR LF ESC%-12345X.
            return PJLESC + sPJL + "\r\n" + PJLESC;
        }

        // Perform WriteRead() by sending a list of PJL requests to a printer and wait for the printer to finish replying to the specified Last PJL request. The printer signals it is finished responding to all request PJL commands when it replies to the last PJL command it its list of commands with sLastPJL. If not otherwise defined, the last PJL command is embedded into the init command string
        // Example:
        // command: @PJL SET TESTID="TEST 1"
        // response: @PJL SET TESTID="TEST 1"
        // Example  of calling appropriate WriteRead version:
        // command: @PJL INITIALIZATION @PJL ECHO "Testing 123\" @PJL INQUIRE TESTDATE @PJL SET TESTDATE=20070921
        // response:
        // @PJL Testing 123
        // @PJL TESTDATE=20070921
        // @PJL
        // @PJL
        // @PJL SET TESTDATE=20070921
        public string WriteRead(string sPJL)
        {
            string sLastPJL = null;
            
            // If not otherwise defined, the last PJL command is embedded into the sPJL string.
            // Find the last PJL command string:
            // Removed trailing \r\n
            if (!String.IsNullOrEmpty(sPJL))
            {
                // Trailing CR and LF characters are removed first so LastIndexOf cannot match an
                // empty final line.
                sPJL = sPJL.TrimEnd(aCRLF);

                // Look for beginning of last PJL command string: "\r\n@PJL" :
                int iLastPJLcommandIndex = sPJL.LastIndexOf("\r\n@PJL");

                // Remove prior PJL from last PJL command string, if one is found (expected)
                // Offser by 2 to leave off the first of the preceding "\r\n".
                sLastPJL = sPJL.Substring(iLastPJLcommandIndex < 0 ? 0 : iLastPJLcommandIndex + 2);
            }
            // A null or empty sPJL leaves sLastPJL null, so Read waits only for a form feed.
            return WriteRead(sPJL, sLastPJL);
        }

        public string WriteRead(string sPJL, string sLastPJL)
        {
            byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(PjlMsg(sPJL));
            return WriteRead(sendBytes, sLastPJL, null);
        }

        public string WriteRead(byte[] sendBytes, string sLastPJL, List<byte> lResponseBytes)
        {
            if (sendBytes != null && sendBytes.Length > 0)
            {
                comm.Write(sendBytes);
                // Gives the device a moment to start replying before the first read.
                Thread.Sleep(100);
            }

            return Read(sLastPJL, lResponseBytes);
        }

        /// <summary>
        /// keep reading printer response, until current response 
        /// - ends with a Form-Feed
        /// - and, if sLastPJL is specified 
        ///   - includes sLastPJL
        ///   - and is followed by a Form-Feed
        /// </summary>
        /// <param name="sLastPJL">optional</param>
        /// <returns>printer response</returns>
        public string Read(string sLastPJL, List<byte> lResponseBytes)
        {
            string sResponse = null;
            
            // The buffer is one byte larger than the receive buffer; a single read returns at most
            // this many bytes.
            byte[] responseBytes = new byte[comm.ReceiveBufferSize + 1];

            // Each pass waits for up to one read timeout or one second of sleep, so iMaxWaitSec
            // caps the number of attempts, not the elapsed time. When attempts run out, the
            // partial response or null is returned without an error.
            for (int i = 0; i < iMaxWaitSec; i++)
            {
                int iReadBytes = comm.Read(responseBytes, 0, responseBytes.Length);
                if (iReadBytes > 0)
                {
                    int i2;
                    if (lResponseBytes != null)
                    {
                        for (i2 = 0; i2 < iReadBytes; i2++)
                        {
                            lResponseBytes.Add(responseBytes[i2]);
                        }
                    }

                    string s1 = Encoding.ASCII.GetString(responseBytes, 0, iReadBytes);
                    // Bytes are decoded to ASCII chunk by chunk and appended, so markers split
                    // across reads are still found in the accumulated string.
                    sResponse = sResponse + s1;

                    if (!String.IsNullOrEmpty(sLastPJL))
                    {
                        // make sure this response includes the string matching the last PJL
                        int i1 = sResponse.IndexOf(sLastPJL);
                        if (i1 < 0) continue; // sLastPJL is not included yet; read some more...
                        // make sure sure trailing FF exists after sLastPJL
                        if (sResponse.IndexOf('\f', i1) <= 0) 
                            continue; // FF is not included yet; read some more...
                    }
                    else
                    {
                        // make sure trailing FF exists
                        if (sResponse.IndexOf('\f') <= 0) 
                            continue; // FF is not included yet; read some more...
                    }
                    break;
                }
                else
                {
                    w("waiting...");
                    System.Threading.Thread.Sleep(1000);
                }
            }
            return sResponse;
        }

        /// <summary>
        /// Sends onr or more PJL comands. The last one can be a data block, such as PCL.
        /// </summary>
        /// <param name="sendBytes"></param>
        public void WriteBytes(byte[] sendBytes)
        {
            comm.Write(sendBytes);
        }

        /// <summary>
        /// Streams the file in chunks of ReceiveBufferSize. lWriteFileBytesSent is updated after
        /// each chunk so another thread can show progress. An empty file returns before
        /// BeginWriteParts, so EndWriteParts still runs from finally without a matching begin.
        /// </summary>
        public void WriteFile(string filename)            
        {
            FileStream fs = null;
            BinaryReader br = null;

            try
            {
                // Guard against no PJL job bytes to send.
                FileInfo fileInfo = new FileInfo(filename);
                lWriteFileTotalBytes = fileInfo.Length;
                if (lWriteFileTotalBytes == 0) return;

                comm.BeginWriteParts();
                int l = comm.ReceiveBufferSize;
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
                br = new BinaryReader(fs);
                long numBytes = fs.Length;
                while (numBytes > 0)
                {
                    int n = numBytes < l ? (int)numBytes : l;
                    byte[] sendBytes = br.ReadBytes(n);

                    // Send PJL bytes
                    comm.WritePart(sendBytes);
                    // Subtracts the length actually read, so a shorter final chunk still ends the
                    // loop correctly.
                    numBytes = numBytes - sendBytes.Length;
                    lWriteFileBytesSent = lWriteFileTotalBytes - numBytes;
                }
                br.Close();
                fs.Close();
            }
            finally
            {
                if (br != null) br.Close();
                if (fs != null) { fs.Close(); fs.Dispose(); }
                // Runs even after a failed write, so paused USB queues are resumed and the port is
                // closed.
                comm.EndWriteParts();
            }
        }

        public bool DataAvailable { get { return comm.DataAvailable;  } }
        public int ReceiveBufferSize { get { return comm.ReceiveBufferSize; } }

        public static char[] aCRLF = new char[2] { '\r', '\n' };

        /// <summary>
        /// Matching is case-sensitive: "USB001" gives USB, while "usb001" is treated as TCP.
        /// </summary>
        public static WinIoLibNetPortType AddressType(String address)
        {
            if (!address.StartsWith("USB"))
                return WinIoLibNetPortType.TCP;
            else
                return WinIoLibNetPortType.USB;
        }
    }

    // WBase adds debug-controlled WriteLine
    // wd(string s) writes debug message 
    public class WBase
    {
        public bool debug = true;

        public delegate void wDelegate(string s);
        /// <summary>
        /// The add and remove accessors are synchronized so subscribers can be changed from several
        /// threads.
        /// </summary>
        private wDelegate w_delegate;              // Delegate for a private member wEvent

        public event wDelegate wEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { w_delegate += value; }

            // Remove operation
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { w_delegate -= value; }
        }

        protected void w(string s)
        {
            if (w_delegate != null)
            {
                w_delegate(s);
            }
        }

        protected void wError(Exception ex)
        {
            w("Error: " + ex.Message);
            wd(ex.StackTrace);
        }

        public void wd(string s)
        {
            if (debug)
            {
                w(s);
            }
        }
    }
}
