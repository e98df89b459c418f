using System;

namespace WinIoLibNet
{
    /// <summary>
    /// Disposing should release the connection opened by Connect.
    /// </summary>
    public interface IPjlComm : IDisposable
    {
        // Open communications to printer; wait iMaxWaitSec seconds if printer is active
        void Connect(String address, int port, int iMaxWaitSec, bool bReadResponse);

        // Write buffer to printer
        void Write(byte[] bytes);

        // Read buffer from printer
        int Read(byte[] bytes, int offset, int len);

        // True when the printer has reply bytes waiting
        bool DataAvailable { get; }

        // Size of TCP receive buffer
        int ReceiveBufferSize { get; }

        // Msg Parts...
        void BeginWriteParts();
        /// <summary>
        /// Only valid between BeginWriteParts and EndWriteParts, which group the parts into one
        /// message.
        /// </summary>
        void WritePart(byte[] bytes);
        void EndWriteParts();
    }
}
