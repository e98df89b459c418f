/*
 * Carries PJL traffic to a USB printer by device path through the native library. A single Write
 * goes through a retrying helper that pauses the port's print queues around each attempt. The
 * part-write sequence (BeginWriteParts, then WritePart calls, then EndWriteParts) pauses the
 * queues once, holds an open handle in phandleInfo, then closes it and resumes the queues. Bytes
 * fetched by a DataAvailable check wait in listPendingBytes and are served before any new read.
 */
using System;
using System.Collections.Generic;

namespace WinIoLibNet
{
    public class USBcomm : IPjlComm
    {
        /// <summary>
        /// Holds the queues paused by BeginWriteParts; EndWriteParts resumes them and clears the
        /// list.
        /// </summary>
        private List<String> listPausedPrinters;
        private String devicePath;
        /// <summary>
        /// Reported as ReceiveBufferSize. PJLcomm sizes its read buffer and its file chunks from
        /// this value.
        /// </summary>
        private int bufferSize = 4192;
        private int iMaxWaitSec;
        private IntPtr phandleInfo;
        // Reply bytes that DataAvailable read ahead; the next Read hands them out first.
        private List<byte> listPendingBytes;

        public int ReceiveBufferSize { get { return bufferSize; } }

        public USBcomm()
        {
            listPausedPrinters = new List<string>();
            listPendingBytes = new List<byte>();
        }

        /// <summary>
        /// Only resolves the name to a device path and keeps the timeout. The port and
        /// bReadResponse are not used, and an unknown name leaves devicePath null.
        /// </summary>
        public void Connect(string address, int port, int iMaxWaitSec, bool bReadResponse)
        {
            devicePath = USBports.Name2Path(address);
            this.iMaxWaitSec = iMaxWaitSec;
        }

        public void Dispose()
        {
        }

        public void Write(byte[] bytes)
        {
            WinIoLibNetFxStatus status;
            // The timeout is iMaxWaitSec*1000 ms, with a 1000 ms pause between busy retries; for
            // example, 60 s allows up to 60 attempts.
            status = WinIoLib.WritePortWithRetry(devicePath, WinIoLibNetPortType.USB, bytes, bytes.Length, iMaxWaitSec * 1000, 1000);
            if (status != WinIoLibNetFxStatus.Success)
            {
                throw new System.ApplicationException("USB: " + status);
            }
        }

        public int Read(byte[] bytes, int offset, int len)
        {
            if (offset != 0)
            {
                throw new System.NotImplementedException("offset must be 0 for USB read, for now");
            }

            // Pending bytes come first. For example, with 10 pending and len 4, this returns 4 and
            // leaves 6 for later calls without touching the port.
            if (listPendingBytes.Count > 0)
            {
                int n = Math.Min(len, listPendingBytes.Count);
                listPendingBytes.CopyTo(0, bytes, 0, n);
                listPendingBytes.RemoveRange(0, n);
                return n;
            }

            int bytesread;
            WinIoLibNetFxStatus status;
            // Each native read waits up to iMaxWaitSec*1000 ms.
            status = WinIoLib.ReadUsbPort(devicePath, bytes, (uint) len, out bytesread, (uint)iMaxWaitSec * 1000);
            if (status != WinIoLibNetFxStatus.Success)
            {
                throw new System.ApplicationException("USB: " + status);
            }
            return bytesread;
        }

        public bool DataAvailable
        {
            get
            {
                if (listPendingBytes.Count == 0)
                {
                    // The native library can only read, so a read that does not wait tells
                    // whether reply bytes are waiting; they are kept for the next Read.
                    byte[] bytes = new byte[bufferSize];
                    int bytesread;
                    // The returned status is not checked; only the byte count decides what gets
                    // kept.
                    WinIoLib.ReadUsbPort(devicePath, bytes, (uint) bytes.Length, out bytesread, 0);
                    for (int i = 0; i < bytesread; i++)
                    {
                        listPendingBytes.Add(bytes[i]);
                    }
                }
                return listPendingBytes.Count > 0;
            }
        }

        public void BeginWriteParts()
        {
            WinIoLibNetFxStatus status = WinIoLib.PausePortForWriting(devicePath, WinIoLibNetPortType.USB, ref listPausedPrinters);
            if (status != WinIoLibNetFxStatus.Success) throw new System.ApplicationException("Print queues can not be paused");
            // The port is opened only after the queues are paused; if pausing fails, the throw
            // above means nothing is opened.
            OpenPort();
        }
        public void EndWriteParts()
        {
            bool status = true;
            ClosePort();
            foreach (string item in listPausedPrinters)
            {
                bool b = WinIoLibPinvoke.IOLib_ResumePrinter(item);
                // Once any resume fails the flag stays false, but every queue is still tried
                // before the single throw.
                status = status ? b : false;
            }
            listPausedPrinters.Clear();
            if (!status) throw new System.ApplicationException("At least one print queues could not be resumed");
        }

        /// <summary>
        /// Allocates an unmanaged IOLIBHANDLE, zeroed, for the native open to fill; ClosePort frees
        /// it.
        /// </summary>
        private void OpenPort()
        {
            WinIoLib.IOLIBHANDLE handleInfo;
            handleInfo.nPortType = 0;
            handleInfo.uHandle = IntPtr.Zero;
            int nHandleSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinIoLib.IOLIBHANDLE));
            phandleInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(nHandleSize);
            System.Runtime.InteropServices.Marshal.StructureToPtr(handleInfo, phandleInfo, false);

            if (!WinIoLibPinvoke.IOLib_OpenPort(devicePath, (int) WinIoLibNetPortType.USB, phandleInfo))
            {
                throw new System.ApplicationException("Opening USB port failed");
            }
        }
        private void ClosePort()
        {
            // EndWriteParts also runs with no block, as after an empty file: nothing to close.
            if (phandleInfo == IntPtr.Zero) return;
            WinIoLibPinvoke.IOLib_ClosePort(phandleInfo);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(phandleInfo);
            phandleInfo = IntPtr.Zero;

        }

        public void WritePart(byte[] data)
        {
            // Uses the handle from OpenPort, so this works only between BeginWriteParts and
            // EndWriteParts.
            WinIoLibNetFxStatus status = (WinIoLibNetFxStatus) WinIoLibPinvoke.IOLib_WritePortEx(phandleInfo, data, data.Length, iMaxWaitSec * 1000);
            if (status != WinIoLibNetFxStatus.Success)
            {
                throw new System.ApplicationException("Write to USB port failed, status=" + status);
            }
            
        }
    }
}
