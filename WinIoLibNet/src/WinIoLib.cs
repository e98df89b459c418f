/*
 * Wraps the native port library in static calls that return a status. Most methods allocate a
 * 4-byte unmanaged counter for the native side to fill, read it as an Int32 and free it. They
 * chain their steps so each step runs only while the status is still Success. Writes are bracketed
 * by PausePortForWriting and a resume of just the queues it paused. The PJL read paths treat a
 * reply as complete when it contains the last command, found by GetLastPJLCommand, followed by a
 * form feed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace WinIoLibNet
{
    public class WinIoLib
    {
        /// <summary>
        /// Sequential layout lets StructureToPtr write this into the unmanaged block that the
        /// native open fills with the port type and handle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct IOLIBHANDLE
        {
          public int nPortType;
          public IntPtr uHandle;
        }
                
        /// <summary>
        /// Wrapper around IOLib_WriteReadPJL. It writes a PJL command and reads the response. It repeats the entire operation up to iMaxWaitSeconds seconds until it succeeds.
        /// </summary>
        /// <param name="sDevicePath"></param>
        /// <param name="nPortType"></param>
        /// <param name="sPJL"></param>
        /// <param name="iMaxRetry">maximum number of read retries (every read is a maximum 1000 ms though)</param>
        /// <param name="iMaxWaitSeconds"></param>
        /// <param name="msResponse"></param>
        /// <returns></returns>
        public static WinIoLibNetFxStatus WriteReadPJLWithRetry(string sDevicePath, WinIoLibNetPortType nPortType, string sPJL, int iMaxRetry, int iMaxWaitSeconds, out string sResponse)
        {
            // Validates, makes one WriteReadPJLInternal call, and only when that reports
            // BufferTooSmall keeps reading into sb. Reading stops when the reply is complete, the
            // retries run out or iMaxWaitSeconds pass.
            bool bSuccessful = false;
            WinIoLibNetFxStatus status = WinIoLibNetFxStatus.Success;
            byte[] readBuf = new byte[2048];
            string sLastCmd = null;
            // Four-byte unmanaged slot for the byte count the native read writes; it is freed near
            // the end on every path.
            IntPtr nBytesRead = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            DateTime startTime = DateTime.Now;
            sResponse = null;
            

            // An sPJL with no @PJL command, or whose last command has neither '=' nor CRLF after
            // it, is rejected as InvalidParameter.
            if (!GetLastPJLCommand(sPJL, out sLastCmd))
            {
                status = WinIoLibNetFxStatus.InvalidParameter;
            }

            // A negative retry count or wait time is also rejected.
            if (status == WinIoLibNetFxStatus.Success) status = iMaxRetry >= 0 && iMaxWaitSeconds >= 0 ? WinIoLibNetFxStatus.Success : WinIoLibNetFxStatus.InvalidParameter;

            if (status == WinIoLibNetFxStatus.Success)
            {
                status = WriteReadPJLInternal(sDevicePath, nPortType, sPJL, out sResponse);
                if (status == WinIoLibNetFxStatus.Success)
                {
                    sb.Append(sResponse);
                    bSuccessful = true;
                }
                else if (status == WinIoLibNetFxStatus.BufferTooSmall)
                {
                    // iRetryNo counts consecutive failed or empty reads, because any read that
                    // returns data resets it to 0. For example, iMaxRetry 3 ends the loop after
                    // three dry reads in a row.
                    int iRetryNo = 0;
                    sb.Append(sResponse);
                    while (iRetryNo < iMaxRetry && bSuccessful == false)
                    {
                        bool bReadFailed = false;
                        string sSubString = null;

                        readBuf.Initialize();
                        // Each read waits up to 1000 ms.
                        if (WinIoLibPinvoke.IOLib_ReadPort(sDevicePath, (int)nPortType, readBuf, (uint)readBuf.Length, nBytesRead, 1000) != (int)WinIoLibNetFxStatus.Success)
                        {
                            bReadFailed = true;
                        }
                        else
                        {
                            // A zero byte count or a NUL first byte means no data was received.
                            bReadFailed = System.Runtime.InteropServices.Marshal.ReadInt32(nBytesRead) <= 0 || readBuf[0] == 0;
                        }

                        if (!bReadFailed)
                        {
                            int iIndex = -1;
                            string sTemp = null;

                            sSubString = System.Text.Encoding.ASCII.GetString(readBuf, 0, System.Runtime.InteropServices.Marshal.ReadInt32(nBytesRead));
                            sb.Append(sSubString);
                            sTemp = sb.ToString();
                            iIndex = sTemp.IndexOf(sLastCmd);
                            // The reply is complete only when a form feed (0x0C) follows the echo
                            // of the last command. For example, "...@PJL SET X=1\r\n\f" is
                            // complete when sLastCmd is "@PJL SET X".
                            if (iIndex >= 0 && sTemp.IndexOf('\x000C', iIndex) > iIndex)
                            {
                                bSuccessful = true;
                                status = WinIoLibNetFxStatus.Success;
                            }
                            iRetryNo = 0;
                        }
                        else
                        {
                            iRetryNo++;
                        }

                        // Checked after every read, so the total time can exceed iMaxWaitSeconds
                        // by up to one read's wait.
                        if (DateTime.Now.Subtract(startTime).TotalSeconds > iMaxWaitSeconds)
                        {
                            break;
                        }
                    }
                    // A timeout or exhausted retries turn BufferTooSmall into Fail; the partial
                    // text is still returned in sResponse.
                    if (bSuccessful == false)
                    {
                        status = WinIoLibNetFxStatus.Fail;
                    }
                }
            }

            System.Runtime.InteropServices.Marshal.FreeHGlobal(nBytesRead);
            // sResponse is always the accumulated text, or an empty string if nothing was read.
            sResponse = sb.ToString();
            return status;
        }

        /// <summary>
        /// Opens the port as a USB port and uses 5-second write and read timeouts.
        /// The response is decoded from the whole 20048-byte buffer, trailing NULs included,
        /// because the read count is not used.
        /// </summary>
        public static bool WriteReadPJLInternalEx(string sPort, string sPJL, out string sResponse)
        {
            bool result = false;
            sResponse = null;
            byte[] readBuf = new byte[20048];
            byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(sPJL);
            int nResult = 0;
            System.IntPtr nBytesRead = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
            WinIoLib.IOLIBHANDLE objHandle;
            objHandle.nPortType = 0;
            objHandle.uHandle = IntPtr.Zero;
            int nHandleSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinIoLib.IOLIBHANDLE));
            IntPtr phandleInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(nHandleSize);
            System.Runtime.InteropServices.Marshal.StructureToPtr(objHandle, phandleInfo, false);
            
            // sPort is passed as the device path. If opening fails, nothing is written and the
            // result stays false.
            result = WinIoLibPinvoke.IOLib_OpenPort(sPort, (int)WinIoLibNetPortType.USB, phandleInfo);

            if (result)
            {
                result = false;
                nResult = WinIoLibPinvoke.IOLib_WritePortEx(phandleInfo, sendBytes, sPJL.Length, 5000);
                if (nResult == (int) WinIoLibNetFxStatus.Success)
                {
                    nResult = WinIoLibPinvoke.IOLib_ReadPortEx(phandleInfo, readBuf, (uint)readBuf.Length, nBytesRead, 5000);
                    if (nResult == (int)WinIoLibNetFxStatus.Success)
                    {
                        sResponse = System.Text.Encoding.ASCII.GetString(readBuf);
                        result = true;
                    }
                }
                // Closed only on the branch where the port was opened; both unmanaged blocks are
                // freed below on every path.
                WinIoLibPinvoke.IOLib_ClosePort(phandleInfo);
            }

            System.Runtime.InteropServices.Marshal.FreeHGlobal(nBytesRead);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(phandleInfo);
            return result;
        }

        /// <summary>
        /// Validates the last command, checks that the path maps to a port name, pauses that port's
        /// queues, then does one native write-and-read into a 20992-byte buffer (4096*5+512). A
        /// BufferTooSmall result still keeps the bytes read, so WriteReadPJLWithRetry can read on.
        /// Only the queues this call paused are resumed, whatever the status.
        /// </summary>
        public static WinIoLibNetFxStatus WriteReadPJLInternal(string sDevicePath, WinIoLibNetPortType nPortType, string sPJL, out string sResponse)
        {
            WinIoLibNetFxStatus status = WinIoLibNetFxStatus.Success;
            byte[] readBuf = new byte[4096 * 5 + 512];
            byte[] portName = new byte[256];
            string sLastCmd = null;
            IntPtr nBytesRead = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
            System.Text.StringBuilder sb = new System.Text.StringBuilder(2048);
            List<String> listPausedPrinters = new List<string>();
            sResponse = null;

            if (!GetLastPJLCommand(sPJL, out sLastCmd))
            {
                status = WinIoLibNetFxStatus.InvalidParameter;
            }
            if (status == WinIoLibNetFxStatus.Success)
            {
                // Only the status is used here; the name itself is not read.
                status = (WinIoLibNetFxStatus)WinIoLibPinvoke.IOLib_PortNameFromDevicePath(sDevicePath, (int)nPortType, portName, (uint)portName.Length);
            }

            if (status == WinIoLibNetFxStatus.Success) status = PausePortForWriting(sDevicePath, nPortType, ref listPausedPrinters);

            if (status == WinIoLibNetFxStatus.Success)
            {
                status = (WinIoLibNetFxStatus)WinIoLibPinvoke.IOLib_WriteReadPJL(sDevicePath, (int)nPortType, sPJL, readBuf, (uint)readBuf.Length, nBytesRead, 10, 500);
                if (status == WinIoLibNetFxStatus.Success || status == WinIoLibNetFxStatus.BufferTooSmall)
                {
                    sb.Append(System.Text.Encoding.ASCII.GetString(readBuf, 0, System.Runtime.InteropServices.Marshal.ReadInt32(nBytesRead)));
                }
            }

            System.Runtime.InteropServices.Marshal.FreeHGlobal(nBytesRead);

            foreach (string s in listPausedPrinters)
            {
                WinIoLibPinvoke.IOLib_ResumePrinter(s);
            }

            sResponse = sb.ToString();
            return status;
        }


        /// <summary>
        /// Rejects a null or empty path and a count larger than bData. It pauses the queues, writes
        /// once, then resumes exactly the queues it paused, even after a failed write.
        /// </summary>
        public static WinIoLibNetFxStatus WritePort(string sDevicePath, WinIoLibNetPortType nPortType, byte[] bData, int nBytesToWrite, int nTimeoutMS)
        {
            List<String> listPausedPrinters = new List<string>();
            WinIoLibNetFxStatus status = WinIoLibNetFxStatus.Success;
            if ((sDevicePath == null) || (sDevicePath.Length == 0) || (bData.Length < nBytesToWrite))
            {
                status = WinIoLibNetFxStatus.InvalidParameter;
            }
            if (status == WinIoLibNetFxStatus.Success) status = PausePortForWriting(sDevicePath, nPortType, ref listPausedPrinters);

            if (status == WinIoLibNetFxStatus.Success)
            {
                status = (WinIoLibNetFxStatus) WinIoLibPinvoke.IOLib_WritePort(sDevicePath, (int)nPortType, bData, nBytesToWrite, nTimeoutMS);
            }

            foreach (string s in listPausedPrinters)
            {
                WinIoLibPinvoke.IOLib_ResumePrinter(s);
            }

            return status;
        }

        /// <summary>
        /// Retries only while the write reports DeviceIsBusy; any other status returns at once. The
        /// loop steps by iPauseMS, so that value must be positive. For example, nTimeoutMS 60000
        /// and iPauseMS 1000 give up to 60 attempts, each with its own 60000 ms write timeout.
        /// </summary>
        public static WinIoLibNetFxStatus WritePortWithRetry(string sDevicePath, WinIoLibNetPortType nPortType, byte[] bData, int nBytesToWrite, int nTimeoutMS, int iPauseMS)
        {
            for (int i = 0; i < nTimeoutMS; i = i + iPauseMS)
            {
                WinIoLibNetFxStatus status = WritePort(sDevicePath, nPortType, bData, nBytesToWrite, nTimeoutMS);
                if (status != WinIoLibNetFxStatus.DeviceIsBusy)
                {
                    return status;
                }
                System.Threading.Thread.Sleep(iPauseMS);
            }
            return WinIoLibNetFxStatus.DeviceIsBusy;
        }

        /// <summary>
        /// Clears the list, turns the path into a port name and lists every printer queue on that
        /// port. It returns DeviceIsBusy if the device may not take PJL now; otherwise it pauses
        /// each queue that is not already paused. Only queues it paused go in the list, so callers
        /// resume just those. If one pause fails, the loop stops with Fail and the earlier queues
        /// stay listed.
        /// </summary>
        public static WinIoLibNetFxStatus PausePortForWriting(string sDevicePath, WinIoLibNetPortType nPortType, ref List<String> listPausedPrinters)
        {
            WinIoLibNetFxStatus status = WinIoLibNetFxStatus.Success;
            byte[] portName = new byte[256];
            string Delimiter = "<;>";
            string szPortName = null;
            string [] printerNames = null;

            listPausedPrinters.Clear();

            if (string.IsNullOrEmpty(sDevicePath))
            {
                status = WinIoLibNetFxStatus.InvalidParameter;
            }

            if (status == WinIoLibNetFxStatus.Success)
            {
                status = (WinIoLibNetFxStatus) WinIoLibPinvoke.IOLib_PortNameFromDevicePath(sDevicePath, (int) nPortType, portName,
                     (uint)portName.Length);
                if (status == WinIoLibNetFxStatus.Success)
                {
                    // Decodes the whole 256-byte buffer, trailing NULs included.
                    szPortName = System.Text.Encoding.ASCII.GetString(portName);
                }
            }
            
            if (status == WinIoLibNetFxStatus.Success)
            {
                IntPtr szPrinters = IntPtr.Zero;
                // Receives the length of the native name list; the names are read only when it is
                // positive.
                IntPtr nPrintersLength = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
                string sPs = null;
                

                status = (WinIoLibNetFxStatus) WinIoLibPinvoke.IOLib_GetAllPrinterNames(szPortName, Delimiter, ref szPrinters, nPrintersLength);
                if (status == WinIoLibNetFxStatus.Success)
                {
                    if (System.Runtime.InteropServices.Marshal.ReadInt32(nPrintersLength) > 0)
                    {
                        sPs = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(szPrinters);
                        // For example, "Q1<;>Q2" splits into Q1 and Q2; empty pieces are kept.
                        printerNames = sPs.Split(new string[1] {Delimiter}, StringSplitOptions.None);
                        // The native list is freed with FreeCoTaskMem, and only on the branch that
                        // read it.
                        System.Runtime.InteropServices.Marshal.FreeCoTaskMem(szPrinters);
                    }
                }
                System.Runtime.InteropServices.Marshal.FreeHGlobal(nPrintersLength);
            }


            if (status == WinIoLibNetFxStatus.Success)
            {
                if (!WinIoLibPinvoke.IOLib_OkayToSendPJLToDevice(sDevicePath, (int)nPortType))
                {
                    status = WinIoLibNetFxStatus.DeviceIsBusy;
                }

                if (status == WinIoLibNetFxStatus.Success)
                {
                    // With no queues on the port, printerNames stays null and nothing is paused.
                    if (printerNames != null)
                    {
                        foreach (string s in printerNames)
                        {
                            if (status != WinIoLibNetFxStatus.Success) {
                                break;
                            }
                            if (!WinIoLibPinvoke.IOLib_IsPrinterPaused(s))
                            {
                                status = WinIoLibPinvoke.IOLib_PausePrinter(s) ? WinIoLibNetFxStatus.Success : WinIoLibNetFxStatus.Fail;
                                if (status == WinIoLibNetFxStatus.Success)
                                {
                                    listPausedPrinters.Add(s);
                                }
                            }
                        }
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Returns the byte count even when the status is not Success. iWaitMS is passed through as
        /// the read wait, and USBcomm.DataAvailable passes 0.
        /// </summary>
        public static WinIoLibNetFxStatus ReadUsbPort(string pszDevicePath, Byte[] readBuf, uint iReadBufSize, out int iBytesRead, uint iWaitMS)
        {
            IntPtr nBytesRead = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);

            int r = WinIoLibPinvoke.IOLib_ReadPort(pszDevicePath, (int)WinIoLibNetPortType.USB, readBuf, iReadBufSize, nBytesRead, iWaitMS);
            iBytesRead = System.Runtime.InteropServices.Marshal.ReadInt32(nBytesRead);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(nBytesRead);
            return (WinIoLibNetFxStatus) r;
        }

        /// <summary>
        /// Appends each path from the native '&lt;;&gt;'-separated list without clearing listFiles;
        /// for example, "a&lt;;&gt;b" adds a and b. Only USB is handled: other port types return
        /// false and add nothing.
        /// </summary>
        public static bool DiscoverFiles(WinIoLibNetPortType nPortType, ref List<String> listFiles)
        {
            bool bResult = false;
            bool isMore = true;
            int iTotal = 0, iIndex = 0;
            IntPtr sFilePaths = IntPtr.Zero;
            IntPtr nResultsLength = IntPtr.Zero;
            string sDelimiter = @"<;>";

            if (nPortType == WinIoLibNetPortType.USB)
            {
                bResult = WinIoLibPinvoke.IOLib_Discovery_USB(sDelimiter, ref sFilePaths, ref nResultsLength);
                // As in DiscoverPorts, the native side sets the value passed by reference to the
                // count of paths found.
                int iResultsLength = nResultsLength.ToInt32();

                if (bResult == true && iResultsLength > 0)
                {
                    string sTmp = null;
                    string files = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(sFilePaths);
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(sFilePaths);

                    while (isMore)
                    {
                        iIndex = files.IndexOf(sDelimiter, iTotal);
                        if (iIndex >= 0)
                        {
                            sTmp = files.Substring(iTotal, iIndex - iTotal);
                            iTotal = iIndex + sDelimiter.Length;
                        }
                        else
                        {
                            sTmp = files.Substring(iTotal);
                            isMore = false;
                        }
                        listFiles.Add(sTmp);
                    }
                }
            }
            return bResult;
        }

        private static bool GetLastPJLCommand(string sPJL, out string sLastCmd)
        {
            bool result = false;
            int iCmdStartingIndex = 0;
            int iCmdEndIndex = -1;
            int iCrLfIndex = 0;
            int iEqualIndex = 0;
            string sPjlCommand = "@PJL";
            sLastCmd = String.Empty;

            iCmdStartingIndex = sPJL.LastIndexOf(sPjlCommand);
            if (iCmdStartingIndex >= 0)
            {
                iCrLfIndex = sPJL.IndexOf("\r\n", iCmdStartingIndex);
                iEqualIndex = sPJL.IndexOf("=", iCmdStartingIndex);

                if (iEqualIndex >= 0) // Any CR LF after equal is not part of the PJL send command. Mark so and just stop processing at iCrLfIndex.
                {
                    iCmdEndIndex = iEqualIndex;
                    if (iCrLfIndex >= 0)
                    {
                        iCmdEndIndex = iEqualIndex < iCrLfIndex ? iEqualIndex : iCrLfIndex;
                    }
                }
                else
                {
                    iCmdEndIndex = iCrLfIndex;
                }

                if (iCmdEndIndex >= 0)
                {
                    sLastCmd = sPJL.Substring(iCmdStartingIndex, iCmdEndIndex - iCmdStartingIndex);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads up to 2048 bytes and decodes all but the final counted byte; for example, 20 bytes
        /// read give 19 characters. sResponse is null unless the status is Success and more than
        /// one byte came back; the status is returned either way.
        /// </summary>
        public static WinIoLibNetFxStatus QueryDeviceID(string sDevicePath, out string sResponse)
        {
            byte[] bufDeviceId = new byte[2048];
            IntPtr nBytesRead = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);

            WinIoLibNetFxStatus r = (WinIoLibNetFxStatus)WinIoLibPinvoke.IOLib_QueryDeviceID(sDevicePath, bufDeviceId, (uint)bufDeviceId.Length, nBytesRead);

            int iBytesRead = System.Runtime.InteropServices.Marshal.ReadInt32(nBytesRead);
            sResponse = (r == WinIoLibNetFxStatus.Success && iBytesRead > 1) ? System.Text.Encoding.ASCII.GetString(bufDeviceId, 0, iBytesRead - 1) : null;

            System.Runtime.InteropServices.Marshal.FreeHGlobal(nBytesRead);
            return r;
        }

    }
}
