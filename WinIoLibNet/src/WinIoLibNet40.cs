using System;
using System.Runtime.InteropServices;

namespace WinIoLibNet 
{
	/// <summary>
	/// Status codes for the int-returning calls; the numeric values are what the native side
	/// returns, so they must not be renumbered.
	/// </summary>
	public enum WinIoLibNetFxStatus 
	{
		Fail = 0,
		Success = 1,
		BufferTooSmall = 2,
		InvalidParameter = 3,
		DeviceIsBusy = 4,
		CouldNotPauseDevice = 5
	};

	/// <summary>
	/// Passed as the int nPortType argument, so each value must stay equal to what the native
	/// library expects for that port kind.
	/// </summary>
	public enum WinIoLibNetPortType
	{
		Unknown = 0,		// Intended only for handles being opened for testing
		COM = 1,		// Handle being opened for a com port
		LPT = 2,		// Handle being opened for stand alone lpt port
		USB = 3,
		TCP = 4,        // Handle being opened for network (TCP/IP) port.  Device pathname will be in the form: IP address:9100 where 9100 is the port number
		SNMP = 5,       // Handle being opened for network (TCP/IP) port using SNMP instead of TCP.
	}

	/// <summary>
	/// Every import uses the default calling convention and ANSI strings, so the signatures must
	/// match the native exports exactly.
	/// </summary>
	public class WinIoLibPinvoke 
	{
		[DllImport("WinIoLib.dll")]
		public static extern bool IOLib_PausePrinter([MarshalAs(UnmanagedType.LPStr)] string sWindowsPrinterName );

		[DllImport( "WinIoLib.dll" )]
		public static extern bool IOLib_IsPrinterPaused([MarshalAs(UnmanagedType.LPStr)] string sWindowsPrinterName);

		[DllImport("WinIoLib.dll")]
		public static extern bool IOLib_ResumePrinter( [MarshalAs(UnmanagedType.LPStr)] string sWindowsPrinterName );

		/// <summary>
		/// pHandleInfo is a caller-allocated unmanaged block that the native side fills; the same
		/// pointer is later passed to the Ex calls and ClosePort.
		/// </summary>
		[DllImport("WinIoLib.dll")]
		public static extern bool IOLib_OpenPort( [ MarshalAs( UnmanagedType.LPStr )] string sDevicePath, int nPortType, IntPtr pHandleInfo ); 

		/// <summary>
		/// Pair with every successful IOLib_OpenPort so the handle held in pHandleInfo is released.
		/// </summary>
		[DllImport("WinIoLib.dll")]
		public static extern bool IOLib_ClosePort( IntPtr pHandleInfo ); 

		// Sends PJL command to printer then reads responses from printer, filling user-supplied buffer.  
		// 
		// Set nMaxAttempts to 0 for default value (5).
		// Set nWaitMS to 0 for default value (250).
		//
		// Arguments:  
		//  sDevicePath -- Windows device path to the printer.
		//
		//  nPortType -- a WinIoLibNetPortType value.
		//
		//  sPJLCommand -- PJL command WITHOUT the Universal Exit sequence.  For example send "@PJL INFO ID" not "ESC%-12345X@PJL INFO ID".
		//
		//  readBuf -- user-supplied buffer to receive responses from printer. 
		//
		//  nReadBufSize -- size of readBuf
		//
		//  pnBytesRead -- a pointer to an int to receive the number of bytes read from printer
		//

		[DllImport("WinIoLib.dll")]
		public static extern int IOLib_WriteReadPJL( [MarshalAs(UnmanagedType.LPStr)] string sDevicePath, int nPortType, [MarshalAs(UnmanagedType.LPStr)] string sPJLCommand, 
			[Out][In] byte[] readBuf, uint nReadBufSize, IntPtr pnBytesRead, uint nMaxAttempts, uint nWaitMS );

		// More efficient if using Portname instead of device path because port only has to be opened once, and all
		// the WriteReadPJL commands executed without the overhead of opening, writing, closing the port.   Only the commands
		// and returned data get written over the port.
		[DllImport("WinIoLib.dll")]
		public static extern int IOLib_WriteReadPJLEx(IntPtr phandleInfo, [MarshalAs(UnmanagedType.LPStr)] string sPJLCommand, [Out][In] byte[] readBuf, uint nReadBufSize, IntPtr pnBytesRead, uint nMaxAttempts, uint nWaitMS );

		// Low level port writing for use when you have opened a port yourself (using IOLib_OpenPort)
		[DllImport( "WinIoLib.dll" )]
		public static extern int IOLib_WritePortEx(IntPtr phandleInfo, [ In ] byte[] pData, int nBytesToWrite, int nWaitMs );

		/// <summary>
		/// Opens, writes and closes the port for each call, unlike IOLib_WritePortEx which reuses
		/// an open handle.
		/// </summary>
		[DllImport("WinIoLib.dll")]
		public static extern int IOLib_WritePort( [MarshalAs(UnmanagedType.LPStr)] string pszDevicePath, int nPortType, [In] byte[] pData, int nBytesToWrite, int nWaitMs );

		/// <summary>
		/// Reads through a handle from IOLib_OpenPort; the count read is written through
		/// pnBytesRead, which must point to unmanaged memory.
		/// </summary>
		[DllImport( "WinIoLib.dll" )]
		public static extern int IOLib_ReadPortEx(IntPtr pHandleInfo, [In][Out] byte[] readBuf, uint nReadBufSize, IntPtr pnBytesRead, uint nWaitMS);

		// Low level port reading
		[DllImport("WinIoLib.dll")]
		public static extern int IOLib_ReadPort( [MarshalAs(UnmanagedType.LPStr)] string pszDevicePath, int nPortType, [In][Out] byte[] readBuf, uint nReadBufSize, IntPtr pnBytesRead, uint nWaitMS);

		[DllImport("WinIoLib.dll")]
		public static extern bool IOLib_OkayToSendPJLToDevice( [MarshalAs(UnmanagedType.LPStr)] string sDevicePath, int nPortType );

		/// <summary>
		/// Fills pPortNameBuf as bytes, so the caller must decode the text itself, and nBufSize
		/// must not exceed the array length.
		/// </summary>
		[DllImport("WinIoLib.dll")]
		public static extern int IOLib_PortNameFromDevicePath( [MarshalAs(UnmanagedType.LPStr)] string pszDevicePath, int nPortType, [In][Out] byte[] pPortNameBuf, uint nBufSize );

		/// <summary>
		/// pPrinterNames receives a native pointer to the names joined by sSeparator, and pnFound
		/// receives the count.
		/// </summary>
		[DllImport("WinIoLib.dll")]
		public static extern int IOLib_GetAllPrinterNames( [MarshalAs(UnmanagedType.LPStr)] string sPortName, [MarshalAs(UnmanagedType.LPStr)] string sSeparator, [In][Out] ref IntPtr pPrinterNames, IntPtr pnFound );

		[DllImport( "WinIoLib.dll" )]
		public static extern bool WriteReadPJL( [MarshalAs(UnmanagedType.LPStr)] string pszPort, [MarshalAs(UnmanagedType.LPStr)] string pszPjl, [In][Out] ref IntPtr dataBuf, int nTimeoutMS );
			 
		/// <summary>
		/// pUSBArray is returned as a native pointer to separator-joined entries; found is passed
		/// by reference and set by the native side.
		/// </summary>
		[DllImport( "WinIoLib.dll" )]
		public static extern bool IOLib_Discovery_USB( [MarshalAs(UnmanagedType.LPStr)] string pszSeparator, [In][Out] ref IntPtr pUSBArray, ref IntPtr found );

		[DllImport( "WinIoLib.dll" )]
		public static extern bool GetDeviceProperties( [MarshalAs(UnmanagedType.LPStr)] string printer, [In][Out] ref IntPtr  pString );

		[DllImport( "WinIoLib.dll" )]
		public static extern bool GetDevicePropertiesFromDevicePath( [MarshalAs(UnmanagedType.LPStr)] string printer, [In][Out] ref IntPtr pString );

		/// <summary>
		/// The device ID arrives as raw bytes in pPortNameBuf, with the length written through
		/// pnBytesRead.
		/// </summary>
		[DllImport("WinIoLib.dll")]
		public static extern int IOLib_QueryDeviceID( [MarshalAs(UnmanagedType.LPStr)] string pszDevicePath, [In][Out]byte[] pPortNameBuf, uint nBufSize, IntPtr pnBytesRead );
	}
}
