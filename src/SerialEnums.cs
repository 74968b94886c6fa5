using System;

namespace Valmebex.SerialComms
{
	/// <summary>
	/// Sections of CommsSetupControl that can be enabled or shown.
	/// </summary>
	[Flags]
	public enum ControlFlags
	{
		BaudRate				= 0x01,
		Others					= 0x02,
		Everything				= BaudRate | Others
	}

	/// <summary>
	/// Each value is the rate itself, as the Win32 CBR_ constants.
	/// </summary>
	public enum BaudRate
	{
		CBR_110					= 110,
		CBR_300					= 300,
		CBR_600					= 600,
		CBR_1200				= 1200,
		CBR_2400				= 2400,
		CBR_4800				= 4800,
		CBR_9600				= 9600,
		CBR_14400				= 14400,
		CBR_19200				= 19200,
		CBR_38400				= 38400,
		CBR_56000				= 56000,
		CBR_57600				= 57600,
		CBR_115200				= 115200,
		CBR_128000				= 128000,
		CBR_256000				= 256000
	}

	public enum Parity : byte
	{
		None					= 0,
		Odd						= 1,
		Even					= 2,
		Mark					= 3,
		Space					= 4
	}

	public enum StopBits : byte
	{
		OneStopBit				= 0,
		OnePt5StopBits			= 1,
		TwoStopBits				= 2
	}

	[Flags]
	public enum FlowControl
	{
		None					= 0x00,
		DTRDSR					= 0x01,
		RTSCTS					= 0x02,
		XONXOFF					= 0x04
	}

	/// <summary>
	/// Win32 CE_ error flags, as ClearCommError reports them.
	/// </summary>
	[Flags]
	public enum ErrorFlags
	{
		RXOverrun				= 0x0001,
		Overrun					= 0x0002,
		RXParity				= 0x0004,
		RXFraming				= 0x0008,
		Break					= 0x0010,
		TXQueueFull				= 0x0100,
		LPTTimeout				= 0x0200,
		LPTIOError				= 0x0400,
		LPTDeviceNotSelected	= 0x0800,
		LPTOutOfPaper			= 0x1000,
		ModeUnsupported			= 0x8000
	}

	/// <summary>
	/// Win32 MS_ modem status flags.
	/// </summary>
	[Flags]
	public enum ModemStatusFlags : uint
	{
		CTS						= 0x0010,
		DSR						= 0x0020,
		Ring					= 0x0040,
		RLSD					= 0x0080
	}

	public enum EscapeFunctions
	{
		SetDTR					= 5,
		ClearDTR				= 6
	}

	[Flags]
	public enum PurgeFunctionFlags
	{
		TXAbort					= 0x0001,
		RXAbort					= 0x0002,
		TXClear					= 0x0004,
		RXClear					= 0x0008
	}

	[Flags]
	public enum Events
	{
		CharReceived			= 0x0001,
		TXQueueEmpty			= 0x0004
	}

	public enum DTRFlowControl
	{
		Disable					= 0,
		Enable					= 1,
		HandshakeFlowControl	= 2
	}

	public enum RTSFlowControl
	{
		Disable					= 0,
		Enable					= 1,
		RTSHardwareFlowControl	= 2
	}

	public enum ResponseCompareType
	{
		WholeString,
		AnyPartOfString,
		LeftOfString,
		RightOfString
	}

	public enum CommsEventType
	{
		Transmit,
		Receive,
		DuplexResponse,
		Description
	}

	/// <summary>
	/// Names of the bytes 0x00-0x1F, as the diagnostics log prints them.
	/// </summary>
	public enum ASCIIControlChar : byte
	{
		NUL, SOH, STX, ETX, EOT, ENQ, ACK, BEL, BS, HT, LF, VT, FF, CR, SO, SI,
		DLE, DC1, DC2, DC3, DC4, NAK, SYN, ETB, CAN, EM, SUB, ESC, FS, GS, RS, US
	}

	/// <summary>
	/// Mirrors the Win32 COMMTIMEOUTS, so field order and widths must not change.
	/// </summary>
	public struct COMMTIMEOUTS
	{
		public UInt32	ReadIntervalTimeout;
		public UInt32	ReadTotalTimeoutMultiplier;
		public UInt32	ReadTotalTimeoutConstant;
		public UInt32	WriteTotalTimeoutMultiplier;
		public UInt32	WriteTotalTimeoutConstant;
	}
}
