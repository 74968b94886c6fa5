using System;

namespace Valmebex.SerialComms
{
	/// <summary>
	/// The settings a port is opened with: port number, rate, parity, data bits, stop bits and
	/// flow control.
	/// </summary>
	public class SerialPortSettings
	{
		public			SerialPortSettings()
			: this(1, BaudRate.CBR_9600, Parity.None, 8, StopBits.OneStopBit, FlowControl.None)
		{
		}
		public			SerialPortSettings(byte bPort, BaudRate eBaudRate, Parity eParity, byte bDataBits, StopBits eStopBits, FlowControl eFlowControl)
		{
			Port								= bPort;
			BaudRate							= eBaudRate;
			Parity								= eParity;
			DataBits							= bDataBits;
			StopBits							= eStopBits;
			FlowControl							= eFlowControl;
		}

		public			byte			Port				{ get; set; }
		public			BaudRate		BaudRate			{ get; set; }
		public			Parity			Parity				{ get; set; }
		public			byte			DataBits			{ get; set; }
		public			StopBits		StopBits			{ get; set; }
		public			FlowControl		FlowControl			{ get; set; }

		/// <summary>
		/// Every member is a value, so a member-wise copy is independent of this one.
		/// </summary>
		public			SerialPortSettings	Clone			()
		{
			return (SerialPortSettings) MemberwiseClone();
		}
	}
}
