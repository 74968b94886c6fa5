using System;

namespace Valmebex.SerialComms
{
	public delegate void CommsEventHandler(object sender, SerialCommsEventArgs e);

	/// <summary>
	/// What SerialPort reports to CommsEvent, ConnectEvent and DisconnectEvent: the port and,
	/// for traffic, its kind and bytes.
	/// </summary>
	public class SerialCommsEventArgs : EventArgs
	{
		public			SerialCommsEventArgs(SerialPort objSerialPort)
			: this(objSerialPort, CommsEventType.Description, new byte[0])
		{
		}
		public			SerialCommsEventArgs(SerialPort objSerialPort, CommsEventType eCommsEventType, byte[] arBuffer)
		{
			SerialPort							= objSerialPort;
			CommsEventType						= eCommsEventType;
			Buffer								= arBuffer;
		}

		public			SerialPort		SerialPort			{ get; private set; }
		public			CommsEventType	CommsEventType		{ get; private set; }
		public			byte[]			Buffer				{ get; private set; }
	}

	/// <summary>
	/// Set to an expected response and how it is matched by SerialPort.ReadString.
	/// </summary>
	public class ResponseInfo
	{
		public			ResponseInfo(string strResponse, ResponseCompareType eResponseCompareType)
		{
			Response							= strResponse;
			ResponseCompareType					= eResponseCompareType;
		}

		public			string				Response				{ get; set; }
		public			ResponseCompareType	ResponseCompareType		{ get; private set; }
	}

	/// <summary>
	/// A byte of a device's character set and the ASCII byte it stands for.
	/// </summary>
	public class CharMap
	{
		public			CharMap(byte bMappedValue, byte bASCIIValue)
		{
			MappedValue							= bMappedValue;
			ASCIIValue							= bASCIIValue;
		}

		public			byte			MappedValue			{ get; private set; }
		public			byte			ASCIIValue			{ get; private set; }
	}

	/// <summary>
	/// Reports whether the given number of milliseconds has passed since it was made.
	/// </summary>
	public class TimeoutFlag
	{
		private			DateTime		m_dtTimeout;

		public			TimeoutFlag(int iMilliseconds)
		{
			m_dtTimeout							= DateTime.UtcNow.AddMilliseconds(iMilliseconds);
		}

		public			bool			TimeoutReached		{ get { return DateTime.UtcNow >= m_dtTimeout; } }
	}

	public class SerialCommsException : Exception
	{
		public SerialCommsException(string strMessage) : base(strMessage) { }
		public SerialCommsException(string strMessage, Exception objInner) : base(strMessage, objInner) { }
	}

	public class SCUserCancelException : SerialCommsException
	{
		public SCUserCancelException() : base("The operation was cancelled.") { }
	}

	public class SCTimeoutException : SerialCommsException
	{
		public SCTimeoutException() : base("The device did not respond in time.") { }
	}

	public class SCNotConnectedException : SerialCommsException
	{
		public SCNotConnectedException() : base("The serial port is not connected.") { }
	}

	public class SCHardwareBreakException : SerialCommsException
	{
		public SCHardwareBreakException() : base("The hardware detected a break condition.") { }
	}

	public class SCCharacterBufferOverrunBreakException : SerialCommsException
	{
		public SCCharacterBufferOverrunBreakException() : base("A character-buffer overrun has occurred. The next character is lost.") { }
	}
}
