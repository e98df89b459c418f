/*
 * Carries PJL traffic over a plain TCP connection, with a receive timeout taken from the wait time
 * in seconds. Connect must run before any read or write. The part-write calls need no setup here,
 * so WritePart is just a plain Write.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace WinIoLibNet
{
    public class P9100comm : IPjlComm
    {
        TcpClient tcpCli;
        NetworkStream netStream;

        public void Connect(string address, int port, int iMaxWaitSec, bool bReadResponse)
        {
            tcpCli = new TcpClient();
            // Seconds become milliseconds; for example, 60 becomes 60000 ms.
            tcpCli.ReceiveTimeout = iMaxWaitSec * 1000;
            tcpCli.NoDelay = true;
            // Accepts only a numeric IP address literal; a host name fails to parse.
            IPAddress ipaddress = IPAddress.Parse(address);

            tcpCli.Connect(ipaddress, port);
            netStream = tcpCli.GetStream();

            if (bReadResponse && !netStream.CanRead)
            {
                throw new Exception("can not read socket");
            }
            if (!netStream.CanWrite)
            {
                throw new Exception("can not write socket");
            }
        }

        /// <summary>
        /// The null checks let Dispose run even when Connect never ran or failed early.
        /// </summary>
        public void Dispose()
        {
            if (netStream != null) netStream.Dispose();
            if (tcpCli != null) tcpCli.Close();
        }

        public void Write(byte[] bytes)
        {
            netStream.Write(bytes, 0, bytes.Length);
        }

        public int Read(byte[] bytes, int offset, int len)
        {
            return netStream.Read(bytes, offset, len);
        }

        public bool DataAvailable { get { return netStream.DataAvailable; } }
        public int ReceiveBufferSize { get { return tcpCli.ReceiveBufferSize; } }

        public void BeginWriteParts()
        {
        }

        public void WritePart(byte[] bytes)
        {
            Write(bytes);
        }
        public void EndWriteParts()
        {
        }
    }
}
