/*
 * These checks need no open port. They test the parsing and formatting of connection strings, both
 * directions of the GSM character table, the exceptions chosen for comm error flags, and DCB bit
 * fields that must not disturb each other.
 */
using System;
using Valmebex.SerialComms;
using Xunit;

/// <summary>
/// SerialPort's rules that need no port: connection strings, the GSM table, comm errors and the
/// DCB bit fields.
/// </summary>
public class SerialPortRulesTests
{
	[Fact]
	public void ConnectionStringIsReadAndWrittenBack()
	{
		SerialPort	objPort	= new SerialPort();
		// Traced: COM3 gives Port 3, 19200 gives CBR_19200, e gives Even, 7 gives the data bits, 1
		// gives OneStopBit, and rx gives RTSCTS|XONXOFF.
		objPort.SetConnectionString("COM3:19200,e,7,1,rx");

		SerialPortSettings	objSettings	= objPort.Settings;
		Assert.Equal(3, objSettings.Port);
		Assert.Equal(BaudRate.CBR_19200, objSettings.BaudRate);
		Assert.Equal(Parity.Even, objSettings.Parity);
		Assert.Equal(7, objSettings.DataBits);
		Assert.Equal(StopBits.OneStopBit, objSettings.StopBits);
		Assert.Equal(FlowControl.RTSCTS | FlowControl.XONXOFF, objSettings.FlowControl);
		Assert.Equal("COM3:19200,e,7,1,rx", objPort.GetConnectionString());

		// A rate that is not a number surfaces as a SerialCommsException wrapping the
		// FormatException.
		SerialCommsException	objError	= Assert.Throws<SerialCommsException>(() => objPort.SetConnectionString("COM3:fast,e,7,1"));
		Assert.IsType<FormatException>(objError.InnerException);
	}

	[Fact]
	public void GSMTableConvertsBothWays()
	{
		byte[]	arValue		= { 0x00, 0x40, 0x11, (byte) 'A' };
		SerialPort.ConvertToASCIICharSet(arValue, SerialPort.GSMCharSetLookupTable);
		// The table maps 0x00 to '@', 0x40 to 0xA1 and 0x11 to '_', while 'A' has no entry and is
		// left unchanged.
		Assert.Equal(new byte[] { (byte) '@', 0xA1, (byte) '_', (byte) 'A' }, arValue);

		SerialPort.ConvertFromASCIICharSet(arValue, SerialPort.GSMCharSetLookupTable);
		// Converting back restores the device bytes exactly, so each mapping used here is
		// one-to-one.
		Assert.Equal(new byte[] { 0x00, 0x40, 0x11, (byte) 'A' }, arValue);
	}

	[Fact]
	public void CommErrorsThrowByKind()
	{
		SerialPort	objPort	= new SerialPort();
		// When Break and parity are both set, Break wins and gets its own exception type.
		Assert.Throws<SCHardwareBreakException>(() => objPort.HandleCommError(ErrorFlags.Break | ErrorFlags.RXParity));
		SerialCommsException	objError	= Assert.Throws<SerialCommsException>(() => objPort.HandleCommError(ErrorFlags.RXParity));
		Assert.Equal("The hardware detected a parity error.", objError.Message);
		// With no flags set, the call returns false instead of throwing.
		Assert.False(objPort.HandleCommError(0));
	}

	[Fact]
	public void BitFieldsSetOnlyTheirOwnBits()
	{
		UInt32	iValue	= 0xFF;
		SerialAPI.SetBitFlag(ref iValue, 5, 2, 2);
		// 0xFF becomes 0xEF: one bit is cleared and every other bit keeps its value.
		Assert.Equal(0xEFu, iValue);

		DCB	dcbDevice					= new DCB();
		dcbDevice.OutDSRFlowCheckingEnabled	= true;
		dcbDevice.DSRSensitivity			= true;
		dcbDevice.DiscardNullBytes			= true;
		dcbDevice.AbortOnError				= true;
		dcbDevice.DTRControl				= DTRFlowControl.HandshakeFlowControl;
		dcbDevice.RTSControl				= RTSFlowControl.RTSHardwareFlowControl;

		Assert.Equal(DTRFlowControl.HandshakeFlowControl, dcbDevice.DTRControl);
		Assert.Equal(RTSFlowControl.RTSHardwareFlowControl, dcbDevice.RTSControl);
		Assert.True(dcbDevice.OutDSRFlowCheckingEnabled && dcbDevice.DSRSensitivity && dcbDevice.DiscardNullBytes && dcbDevice.AbortOnError);
		// All six fields read back as set, and three neighbouring flags stay false, so no field
		// writes into another's bits.
		Assert.False(dcbDevice.TXContinueOnXoff || dcbDevice.UseErrorChar || dcbDevice.OutCTSFlowCheckingEnabled);
	}
}
