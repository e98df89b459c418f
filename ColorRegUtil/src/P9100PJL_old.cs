/*
 * Sends PJL commands to a printer over TCP and collects the reply. A PJL string is wrapped in
 * escape sequences, while raw bytes are sent as given. The address overload opens a P9100comm, and
 * the core overload writes through any IPjlComm, then polls Read until a form feed ends the reply
 * or the attempts run out. WriteBytes and WriteFile send one way over a fresh connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;

namespace ColorRegUtil
{
    class P9100PJL_old : WBase
    {
        /// <summary>
        /// Lets the core PJLWriteRead3 run over any transport that is already open and ready to
        /// Write and Read.
        /// </summary>
        public interface IPjlComm : IDisposable
        {
            void Write(byte[] bytes);
            int Read(byte[] bytes, int offset, int len);
            bool DataAvailable { get; }
            int ReceiveBufferSize { get; }
        }

        static string PjlEsc()
        {
            return '\x1B' + "%-12345X";
        }
        string PjlMsg(string sPJL)
        {
            // Puts the command between two escape sequences, with CRLF after the command, e.g.
            // "@PJL INFO ID" becomes ESC%-12345X@PJL INFO ID\r\nESC%-12345X.
            return PjlEsc() + sPJL + "\r\n" + PjlEsc();
        }

        public string PJLWriteRead3(string sAddress, int iPort, int iMaxWaitSec, string sPJL, string sLastPJL, bool bReadResponse)
        {
            string sendStr = PjlMsg(sPJL);
            byte[] sendBytes = System.Text.Encoding.UTF8.GetBytes(sendStr);
            return PJLWriteRead3(sAddress, iPort, iMaxWaitSec, sendBytes, sLastPJL, bReadResponse, null);
        }

        public string PJLWriteRead3(string sAddress, int iPort, int iMaxWaitSec, byte[] sendBytes,  string sLastPJL, bool bReadResponse, List<byte> lResponseBytes)
        {
            // The connection lasts only for this call and is disposed on return or on any
            // exception, including one thrown by Connect.
            using (P9100comm comm = new P9100comm())
            {
                comm.Connect(sAddress, iPort, iMaxWaitSec, bReadResponse);
                return PJLWriteRead3(comm, iMaxWaitSec, sendBytes, sLastPJL, bReadResponse, lResponseBytes);
            }

        }

        public string PJLWriteRead3(IPjlComm comm, int iMaxWaitSec, byte[] sendBytes,  string sLastPJL, bool bReadResponse, List<byte> lResponseBytes)
        {
            string sResponse = null;
            comm.Write(sendBytes);
            System.Threading.Thread.Sleep(100);
            if (!bReadResponse)
            {
                return null;
            }

            // One byte larger than the socket receive buffer, so each Read fills at most that many
            // bytes.
            byte[] bytes = new byte[comm.ReceiveBufferSize + 1];
            // Makes at most iMaxWaitSec read attempts, and only empty reads sleep a second. A zero
            // or negative count skips reading and returns null.
            for (int c = 0; c < iMaxWaitSec; c++)
            {
                int iLen = comm.Read(bytes, 0, bytes.Length);
                if (iLen > 0)
                {
                    if (lResponseBytes != null)
                    {
                        for (int i = 0; i < iLen; i++ )
                        {
                            lResponseBytes.Add(bytes[i]);
                        }
                    }
                    // Replies are decoded as ASCII though requests are UTF-8. sResponse starts
                    // null and += treats null as empty, so null is returned only if nothing
                    // arrives.
                    string sReply = System.Text.Encoding.ASCII.GetString(bytes, 0, iLen);
                    sResponse += sReply;

                    // With sLastPJL set, only a form feed at or after that text's echo ends the
                    // read, so one closing an earlier reply is ignored. Otherwise any form feed
                    // past the first character does.
                    if (!string.IsNullOrEmpty(sLastPJL))
                    {
                        int idxLast = sResponse.IndexOf(sLastPJL);
                        if (idxLast >= 0 && (sResponse.IndexOf('\x0C', idxLast) > 0))
                        {
                            break;
                        }
                    }
                    else if (sResponse.IndexOf('\x0C') > 0)
                    {
                        break;
                    }

                }
                else
                {
                    w("waiting...");
                    System.Threading.Thread.Sleep(1000);
                }
            }
            
            return sResponse;
        }

        public void WriteBytes(string sAddress, int iPort, byte[] sendBytes)
        {
            // Null or empty data returns before any connection opens.
            if (sendBytes == null || sendBytes.Length == 0)
            {
                return;
            }

            using (TcpClient tcpCli = new TcpClient())
            {
                tcpCli.NoDelay = true;
                // IPAddress.Parse accepts only a literal IP address, not a host name.
                System.Net.IPAddress ip = System.Net.IPAddress.Parse(sAddress);
                tcpCli.Connect(ip, iPort);
                using (NetworkStream netStream = tcpCli.GetStream())
                {
                    netStream.Write(sendBytes, 0, sendBytes.Length);
                }
            }
        }

        public void WriteFile(string sAddress, int iPort, string filename)
        {
            byte[] sendBytes = System.IO.File.ReadAllBytes(filename);
            WriteBytes(sAddress, iPort, sendBytes);
        }

        public class P9100comm : IPjlComm
        {
            TcpClient tcpCli;
            NetworkStream netStream;

            public void Connect(string address, int port, int iMaxWaitSec, bool bReadResponse)
            {
                tcpCli = new TcpClient();
                // Seconds become milliseconds, e.g. 10 gives 10000, the limit a blocking Read
                // waits.
                tcpCli.ReceiveTimeout = iMaxWaitSec * 1000;
                tcpCli.NoDelay = true;
                System.Net.IPAddress ip = System.Net.IPAddress.Parse(address);
                tcpCli.Connect(ip, port);
                netStream = tcpCli.GetStream();
                // A readable stream is demanded only when a reply will be read.
                if (bReadResponse == true && netStream.CanRead == false)
                {
                    throw new Exception("can not read socket");
                }
                if (netStream.CanWrite == false)
                {
                    throw new Exception("can not write socket");
                }
            }

            /// <summary>
            /// Null checks allow Dispose even when Connect never ran or failed partway.
            /// </summary>
            public void Dispose()
            {
                if (netStream != null)
                {
                    netStream.Dispose();
                }
                if (tcpCli != null)
                {
                    tcpCli.Close();
                }
            }

            /// <summary>
            /// Uses the stream opened by Connect, which must run first.
            /// </summary>
            public void Write(byte[] bytes)
            {
                netStream.Write(bytes, 0, bytes.Length);
            }

            public int Read(byte[] bytes, int offset, int len)
            {
                return netStream.Read(bytes, offset, len);
            }

            public bool DataAvailable
            {
                get
                {
                    return netStream.DataAvailable;
                }
            }

            public int ReceiveBufferSize 
            { 
                get{ return tcpCli.ReceiveBufferSize;} 
            }
        }//class P9100comm

    }//class P9100PJL_old
}
