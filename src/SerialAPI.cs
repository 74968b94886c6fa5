/*
 * Declares kernel32 serial-communication functions for platform invoke, along with the DCB and
 * COMSTAT structures they fill. Some externs are paired with public overloads that take this
 * library's enums and cast them to Int32; PurgeComm and EscapeCommFunction can be called only
 * through those overloads. The SetBitFlag overloads write a run of consecutive bits at a 1-based
 * position. The structs use them to expose the bit fields, which are packed into one integer, as
 * boolean and enum properties whose getters read the same bits by mask.
 */
using System;
using System.Runtime.InteropServices;

using Valmebex.Win32;

namespace Valmebex.SerialComms
{
	public class SerialAPI
	{
		private const string DLL_PATH = "kernel32.dll";

		[ DllImport( DLL_PATH, EntryPoint="GetCommState")]
		public static extern bool GetCommState( IntPtr hFile, ref DCB lpDCB );

		[ DllImport( DLL_PATH, EntryPoint="SetCommState")]
		public static extern bool SetCommState( IntPtr hFile, ref DCB lpDCB );

		[ DllImport( DLL_PATH, EntryPoint="GetCommMask")]
		public static extern bool GetCommMask( IntPtr hFile, ref int lpEvtMask );

		[ DllImport( DLL_PATH, EntryPoint="SetCommMask")]
		public static extern bool SetCommMask( IntPtr hFile, int dwEvtMask );

		[ DllImport( DLL_PATH, EntryPoint="WaitCommEvent")]
		public static extern bool WaitCommEvent( IntPtr hFile, ref Int32 dwEvtMask, ref OVERLAPPED lpOverlapped );

		[ DllImport( DLL_PATH, EntryPoint="GetCommTimeouts")]
		public static extern bool GetCommTimeouts( IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts );

		[ DllImport( DLL_PATH, EntryPoint="SetCommTimeouts")]
		public static extern bool SetCommTimeouts( IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts );

		[ DllImport( DLL_PATH, EntryPoint="ClearCommError")]
		public static extern bool ClearCommError( IntPtr hFile, ref Int32 nErrors, ref COMSTAT lpComstat  );

		/// <summary>
		/// Private, so callers go through the overload that takes PurgeFunctionFlags.
		/// </summary>
		[ DllImport( DLL_PATH, EntryPoint="PurgeComm")]
		private static extern bool PurgeComm( IntPtr hFile, Int32 nFlags );

		[ DllImport( DLL_PATH, EntryPoint="SetupComm")]
		public static extern bool SetupComm( IntPtr hFile, Int32 nInQueue, Int32 nOutQueue );

		[ DllImport( DLL_PATH, EntryPoint="EscapeCommFunction")]
		private static extern bool EscapeCommFunction( IntPtr hFile, Int32 iFunc );

		[ DllImport( DLL_PATH, EntryPoint="GetCommModemStatus")]
		public static extern bool GetCommModemStatus( IntPtr hFile, out UInt32 lpModemStat  );

#region Bitflags
		/// <summary>
		/// Widens the value, packs it, then narrows it back. The narrowing throws OverflowException
		/// if the result sets any bit above 16.
		/// </summary>
		public static void SetBitFlag(ref UInt16 iValue, Int32 iStartBit, Int32 iBitCount, Int32 iBitFlagValue)
		{
			UInt32 iValue32 = Convert.ToUInt32(iValue);
			SetBitFlag(ref iValue32, Convert.ToUInt32(iStartBit), Convert.ToUInt32(iBitCount), Convert.ToUInt32(iBitFlagValue));
			iValue = Convert.ToUInt16(iValue32);
		}

		/// <summary>
		/// Convert.ToUInt32 throws OverflowException when iValue is negative, that is, when bit 32
		/// is set. The conversion back throws when the result sets bit 32.
		/// </summary>
		public static void SetBitFlag(ref Int32 iValue, Int32 iStartBit, Int32 iBitCount, Int32 iBitFlagValue)
		{
			UInt32 iValue32 = Convert.ToUInt32(iValue);
			SetBitFlag(ref iValue32, Convert.ToUInt32(iStartBit), Convert.ToUInt32(iBitCount), Convert.ToUInt32(iBitFlagValue));
			iValue = Convert.ToInt32(iValue32);
		}

		/// <summary>
		/// Builds a mask of iBitCount ones and shifts the mask and the value to the start bit,
		/// which is 1-based. It then clears the masked bits and ORs the value in. The value is not
		/// masked, so it must fit in iBitCount bits. For example, start 5, count 2 and value 3 give
		/// mask 0x30 and value 0x30.
		/// </summary>
		public static void SetBitFlag(ref UInt32 iValue, UInt32 iStartBit, UInt32 iBitCount, UInt32 iBitFlagValue)
		{
			//Build up the bitmask value
			UInt32  iBitFlagMask = 0;
			while (0 < iBitCount--)
				iBitFlagMask = (iBitFlagMask << 1) + 1;

			//shift both by the start bit
			while (0 < --iStartBit)
			{
				iBitFlagMask <<= 1; 
				iBitFlagValue <<= 1; 
			}
 
			//Set the value
			iValue &= ~iBitFlagMask;
			iValue |= iBitFlagValue;
		}
		#endregion

		public static bool ClearCommError( IntPtr hFile, ref Int32 nErrors ) 
		{
			// The COMSTAT filled by the call is discarded, so only the error flags reach the
			// caller.
			COMSTAT oCOMSTAT = new COMSTAT();
			return ClearCommError( hFile, ref nErrors, ref oCOMSTAT ) ;
		}
		
		public static bool WaitCommEvent( IntPtr hFile, ref Events eCommEvent )
		{
			// A zeroed OVERLAPPED is passed on every call. The mask eCommEvent holds on entry is
			// replaced by the one the call returns.
			OVERLAPPED objOverlapped = new OVERLAPPED();
			Int32 iCommEvent   = (Int32)eCommEvent;
			bool  bResult  = WaitCommEvent( hFile, ref iCommEvent, ref objOverlapped );
			eCommEvent     = (Events)iCommEvent;

			return bResult;
		}

		public static bool EscapeCommFunction(IntPtr hFile, EscapeFunctions eFunc)
		{
			return EscapeCommFunction( hFile, (Int32)eFunc );
		}

		public static bool SetCommMask(IntPtr hFile, Events eEvtMask)
		{
			return SetCommMask( hFile, (int)eEvtMask );
		}

		public static bool PurgeComm( IntPtr hFile, PurgeFunctionFlags eFlags )
		{
				return PurgeComm( hFile, (int)eFlags );
		}
	}

	/// <summary>
	/// Field order and widths must match the Win32 DCB, because the struct is passed by ref to
	/// GetCommState and SetCommState with default sequential layout. PackedValues holds the bit
	/// fields and is read and written only through the properties below.
	/// </summary>
	public struct DCB
	{
		internal Int32  DCBlength;
		internal Int32  BaudRate;
		Int32  PackedValues;
		internal Int16  wReserved ;
		internal Int16  XonLim;
		internal Int16  XoffLim;
		internal byte   ByteSize;
		internal byte   Parity;
		internal byte   StopBits;
		internal byte   XonChar;
		internal byte   XoffChar;
		internal byte   ErrorChar;
		internal byte   EofChar;
		internal byte   EvtChar;
		internal Int16  wReserved1;

		/// <summary>
		/// For each flag, the setter's 1-based bit n matches the getter's mask 2 to the power n
		/// minus 1. For example, BinaryMode uses bit 1 with mask 1, and TXContinueOnXoff uses bit 8
		/// with mask 128.
		/// </summary>
		public bool BinaryMode              {get {return ( (PackedValues &       1 ) == 1     );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 1, 1, value ? 1 : 0);}} 
		
		public bool ParityCheckingEnabled   {get {return ( (PackedValues &       2 ) == 2     );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 2, 1, value ? 1 : 0);}} 
		
		public bool OutCTSFlowCheckingEnabled{get {return ( (PackedValues &       4 ) == 4     );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 3, 1, value ? 1 : 0);}} 
		
		public bool OutDSRFlowCheckingEnabled{get {return ( (PackedValues &       8 ) == 8     );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 4, 1, value ? 1 : 0);}} 
		
		/// <summary>
		/// A two-bit field in bits 5 and 6. The getter masks 0x30 and shifts right by 4; the setter
		/// writes at start 5 with count 2, which shifts left by 4.
		/// </summary>
		public DTRFlowControl DTRControl    {get {return ( (DTRFlowControl) ( (PackedValues &  0x0030 ) >> 4 ) );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 5, 2, Convert.ToInt32(value));}} 
		
		public bool DSRSensitivity          {get {return ( (PackedValues &      64 ) == 64    );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 7, 1, value ? 1 : 0);}} 
		
		public bool TXContinueOnXoff        {get {return ( (PackedValues &     128 ) == 128   );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 8, 1, value ? 1 : 0);}} 
		
		public bool OutXonXoffCheckingEnabled{get {return ( (PackedValues &     256 ) == 256   );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 9, 1, value ? 1 : 0);}} 
		
		public bool InXonXoffCheckingEnabled{get {return ( (PackedValues &     512 ) == 512   );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 10, 1, value ? 1 : 0);}} 
		
		public bool UseErrorChar            {get {return ( (PackedValues &    1024 ) == 1024  );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 11, 1, value ? 1 : 0);}} 
		
		public bool DiscardNullBytes        {get {return ( (PackedValues &    2048 ) == 2048  );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 12, 1, value ? 1 : 0);}} 
		
		/// <summary>
		/// A two-bit field in bits 13 and 14, read with mask 0x3000 and a shift of 12, matching a
		/// setter start of 13.
		/// </summary>
		public RTSFlowControl RTSControl    {get {return ( (RTSFlowControl) ( (PackedValues &  0x3000 ) >> 12 ) );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 13, 2, Convert.ToInt32(value));}} 
		
		public bool AbortOnError            {get {return ( (PackedValues &   16384 ) == 16384 );}
											 set {SerialAPI.SetBitFlag(ref PackedValues, 15, 1, value ? 1 : 0);}} 

		private UInt32 Dummy2                {get {return ( (UInt32) ( (PackedValues &  0xFFFF8000 ) >> 14 ) );}
		}
	}

	/// <summary>
	/// Mirrors the Win32 COMSTAT, so field order must stay as it is. The status flags sit in the
	/// low bits of iPackedValues, followed by the input and output queue byte counts.
	/// </summary>
	public struct COMSTAT
	{
		Int32  iPackedValues;
		public UInt32 InQue;
		public UInt32 OutQue;

		/// <summary>
		/// Uses the same scheme as DCB: setter bit n pairs with getter mask 2 to the power n minus
		/// 1, running from CTSHold at bit 1 to Txim at bit 7.
		/// </summary>
		public bool CTSHold      {get {return ( (iPackedValues &  1 ) == 1    );}
								  set {SerialAPI.SetBitFlag(ref iPackedValues, 1, 1, value ? 1 : 0);}}

		public bool DSRHold      {get {return ( (iPackedValues &  2 ) == 2    );}
								  set {SerialAPI.SetBitFlag(ref iPackedValues, 2, 1, value ? 1 : 0);}}
		
		public bool RLSDHold     {get {return ( (iPackedValues &  4 ) == 4   );}
			set {SerialAPI.SetBitFlag(ref iPackedValues, 3, 1, value ? 1 : 0);}}
		
		public bool XoffHold     {get {return ( (iPackedValues &  8 ) == 8   );}
								  set {SerialAPI.SetBitFlag(ref iPackedValues, 4, 1, value ? 1 : 0);}}
		
		public bool XoffSent     {get {return ( (iPackedValues & 16 ) == 16  );}
								  set {SerialAPI.SetBitFlag(ref iPackedValues, 5, 1, value ? 1 : 0);}}
		
		public bool EOF          {get {return ( (iPackedValues & 32 ) == 32  );}
								  set {SerialAPI.SetBitFlag(ref iPackedValues, 6, 1, value ? 1 : 0);}}
		
		public bool Txim         {get {return ( (iPackedValues & 64 ) == 64  );}
								  set {SerialAPI.SetBitFlag(ref iPackedValues, 7, 1, value ? 1 : 0);}}
							  
		private UInt32 Reserved   {get {return ( (UInt32) ( (iPackedValues &  0xFFFFFF80 ) >> 7 ) );}} 
	}

}
