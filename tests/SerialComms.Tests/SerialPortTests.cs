/*
 * Runs SerialPort against the linked pair from the PortPair fixture: the port under test is COM5,
 * and a second SerialPort on COM6 acts as the device, so bytes written on one arrive on the other.
 * Most tests open both ends through PortPair.Open and dispose them with using. The connect tests
 * build a SerialPort directly to count events and check failures. Thread.Sleep and background
 * tasks order when data arrives against blocking reads. The shared Ports collection keeps these
 * tests from running alongside the panel tests on the same ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Valmebex.SerialComms;
using Xunit;

/// <summary>
/// SerialPort's jobs on COM5, with a second SerialPort on COM6 as the device.
/// </summary>
[Collection("Ports")]
public class SerialPortTests
{
	/// <summary>
	/// The fixture's Folder holds the port files, used here by stty and for the fake COM7.
	/// </summary>
	private readonly PortPair	m_objPair;

	public SerialPortTests(PortPair objPair)
	{
		m_objPair	= objPair;
	}

	/// <summary>
	/// Each char becomes its low byte, so only characters up to 255 survive unchanged.
	/// </summary>
	private static byte[] Bytes(string strValue)
	{
		byte[]	arValue		= new byte[strValue.Length];
		for (int i = 0; i < arValue.Length; i++) arValue[i] = (byte) strValue[i];
		return arValue;
	}

	[Fact]
	public void ConnectAppliesSettingsAndDisconnects()
	{
		using (SerialPort objPort = new SerialPort())
		{
			int	iConnects = 0, iDisconnects = 0;
			objPort.ConnectEvent	+= (s, e) => iConnects++;
			objPort.DisconnectEvent	+= (s, e) => iDisconnects++;

			Assert.True(objPort.Connect(null, new SerialPortSettings(5, BaudRate.CBR_19200, Parity.Even, 7, StopBits.TwoStopBits, FlowControl.None)));
			Assert.True(objPort.IsConnected);
			// While this object holds COM5, a second open of it must throw.
			Assert.Throws<SerialCommsException>(() => PortPair.Open(5));
			// A pty keeps the rate and stop bits of what SetCommState applied
			string	strTermios	= Process.Start(new ProcessStartInfo("stty", "-a -F " + m_objPair.Folder + "/COM5") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
			Assert.Contains("speed 19200", strTermios);
			Assert.Contains(" cstopb", strTermios);

			objPort.Disconnect();
			Assert.False(objPort.IsConnected);
			Assert.Equal(1, iConnects);
			Assert.Equal(1, iDisconnects);
			// Again with the same settings: the pty refuses only the parity and data bits it cannot keep
			Assert.True(objPort.Connect() && objPort.IsConnected);
			objPort.Disconnect();

			// Port 9 has no file in the folder. That failure throws with this message, unlike the
			// COM7 case below, which returns false.
			SerialCommsException	objError	= Assert.Throws<SerialCommsException>(() => objPort.Connect(null, 9, null));
			Assert.Equal("Connection to the serial port failed.", objError.Message);
		}
	}

	[Fact]
	public void FailedSetUpReturnsFalseAndReleasesThePort()
	{
		// COM7 is an ordinary empty file, so it opens but the serial set-up on it fails.
		string	strFile	= m_objPair.Folder + "/COM7";
		File.WriteAllText(strFile, "");
		try
		{
			using (SerialPort objPort = new SerialPort())
			{
				Assert.False(objPort.Connect(null, 7));
				Assert.False(objPort.IsConnected);
				// A second attempt must give the same false result, showing the failed first
				// attempt left nothing behind that changes it.
				Assert.False(objPort.Connect(null, 7));
			}
		}
		finally
		{
			// Removed in finally so no other test finds a COM7.
			File.Delete(strFile);
		}
	}

	[Fact]
	public void SentLinesReachTheDevice()
	{
		using (SerialPort objPort = PortPair.Open(5))
		using (SerialPort objDevice = PortPair.Open(6))
		{
			// SendString appends this terminator, and the device's ReadString returns the line
			// without it.
			objPort.OutgoingStringTerminator	= "\r";
			Assert.True(objPort.SendString("AT"));
			Assert.Equal("AT", objDevice.ReadString());
			Assert.True(objPort.Send(Bytes("OK")));
			Assert.Equal("OK", objDevice.ReadString());
			// The terminator is sent by hand here, ending the device's line after "Z".
			Assert.True(objPort.SendChar('Z') && objPort.SendChar('\r'));
			Assert.Equal("Z", objDevice.ReadString());
		}
	}

	[Fact]
	public void DuplexEchoIsReadBackAndCompared()
	{
		using (SerialPort objPort = PortPair.Open(5))
		using (SerialPort objDevice = PortPair.Open(6))
		{
			objPort.OutgoingStringTerminator	= "\r";
			// With this set, SendString reads the device's echo back and compares it with what was
			// sent. It returns true only when they match, as the "AX" echo below shows by making
			// it false.
			objPort.DeviceHasDuplexResponse		= true;
			objDevice.OutgoingStringTerminator	= "\r";

			Task	objEcho	= Task.Run(() => { objDevice.SendString(objDevice.ReadString()); objDevice.SendString("OK"); });
			Assert.True(objPort.SendString("AT"));
			objEcho.Wait();
			Assert.Equal("OK", objPort.ReadString());

			objEcho	= Task.Run(() => { objDevice.ReadString(); objDevice.SendString("AX"); });
			Assert.False(objPort.SendString("AT"));
			objEcho.Wait();
		}
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void ReadsStopAtATerminatorAndTakeOnlyWhatIsQueued(bool bUseOverlappedIO)
	{
		using (SerialPort objPort = PortPair.Open(5))
		using (SerialPort objDevice = PortPair.Open(6))
		{
			objPort.UseOverlappedIO		= bUseOverlappedIO;
			// Nothing is queued, so the read returns null rather than waiting.
			Assert.Null(objPort.Read(10));

			objDevice.Send(new byte[] { (byte) 'a', 0x10, (byte) '\r', (byte) 'b', 0x10, 0x00, 0x40, (byte) '\n', (byte) 'c' });
			Thread.Sleep(200);
			// The read stops at the first '\r', which is consumed but not returned, so the next
			// byte read is 'b'.
			Assert.Equal(Bytes("a"), objPort.Read(new char[] { '\n', '\r' }));

			byte	bValue	= 0;
			Assert.True(objPort.ReadByte(ref bValue));
			Assert.Equal((byte) 'b', bValue);

			objPort.BinaryData			= true;
			objPort.CharSetLookupTable	= SerialPort.GSMCharSetLookupTable;
			// The expected bytes show the lookup table rewriting the two middle bytes while 0x10
			// and the newline pass unchanged. In binary mode the newline comes back as data
			// instead of ending the read.
			Assert.Equal(new byte[] { 0x10, (byte) '@', 0xA1, (byte) '\n' }, objPort.Read(4));
			// Only 'c' is left, so fewer than the ten requested come back, and then nothing.
			Assert.Equal(Bytes("c"), objPort.Read(10));
			Assert.Null(objPort.Read(10));

			objPort.TimeoutPeriod		= 1;
			Stopwatch	objWatch	= Stopwatch.StartNew();
			Assert.Throws<SCTimeoutException>(() => objPort.Read(new char[] { '\r' }));
			// The asserted 900 to 3000 ms range shows TimeoutPeriod counts in seconds.
			Assert.InRange(objWatch.ElapsedMilliseconds, 900, 3000);
		}
	}

	[Fact]
	public void ResponseReadSkipsOtherLinesAndWaitsForALateMatch()
	{
		using (SerialPort objPort = PortPair.Open(5))
		using (SerialPort objDevice = PortPair.Open(6))
		{
			ResponseInfo[]	arOK	= { new ResponseInfo("OK", ResponseCompareType.AnyPartOfString) };
			objDevice.SendString("+CSQ: 20,0\rOK\r");
			// AnyPartOfString lets the read skip the "+CSQ" line and return the one containing
			// "OK".
			Assert.Equal("OK", objPort.ReadString(arOK));

			// "OK" comes after TimeoutPeriod has run out, while the read that follows "+CSQ" waits
			objPort.TimeoutPeriod	= 1;
			// "+CSQ" arrives at 600 ms and "OK" at 1300 ms, past one second from the start but
			// only 700 ms after the skipped line.
			Task	objLines	= Task.Run(() => { Thread.Sleep(600); objDevice.SendString("+CSQ: 20,0\r"); Thread.Sleep(700); objDevice.SendString("OK\r"); });
			Assert.Equal("OK", objPort.ReadString(arOK));
			objLines.Wait();
		}
	}

	[Fact]
	public void AbortEndsABlockingReadOnly()
	{
		using (SerialPort objPort = PortPair.Open(5))
		using (SerialPort objDevice = PortPair.Open(6))
		{
			objPort.BinaryData	= true;
			Task<string>	objRead	= Task.Run(() => objPort.ReadString());
			Thread.Sleep(300);
			// Abort ends only the read in progress. BinaryData keeps its value, and the next
			// ReadString still succeeds.
			objPort.Abort();
			Assert.Throws<SCUserCancelException>(() => objRead.GetAwaiter().GetResult());
			Assert.True(objPort.BinaryData);

			objDevice.SendString("OK\r");
			Assert.Equal("OK", objPort.ReadString());
		}
	}

	[Fact]
	public void FlushDropsInputAndClearDTRDropsDSR()
	{
		using (SerialPort objPort = PortPair.Open(5))
		using (SerialPort objDevice = PortPair.Open(6))
		{
			objDevice.SendString("junk");
			Thread.Sleep(200);
			// Flushing drops the queued "junk", so the following read finds nothing.
			Assert.True(objPort.FlushPort());
			Assert.Null(objPort.Read(10));

			Assert.Equal(ModemStatusFlags.DSR, objPort.GetCommModemStatus() & ModemStatusFlags.DSR);
			// On this pair, clearing DTR on COM5 drops the DSR that the same port reports.
			Assert.True(objPort.EscapeCommFunction(EscapeFunctions.ClearDTR));
			Assert.Equal((ModemStatusFlags) 0, objPort.GetCommModemStatus() & ModemStatusFlags.DSR);
		}
	}

	[Fact]
	public void ConnectionStringWhileConnectedMovesOrReappliesSettings()
	{
		using (SerialPort objPort = PortPair.Open(5))
		{
			int	iConnects	= 0;
			objPort.ConnectEvent	+= (s, e) => iConnects++;

			// A new port while connected moves the connection to COM6, which frees COM5 for
			// another open.
			objPort.SetConnectionString("COM6:19200,e,7,2");
			Assert.True(objPort.IsConnected);
			Assert.Equal(6, objPort.Settings.Port);
			using (SerialPort objOther = PortPair.Open(5)) Assert.True(objOther.IsConnected);

			objPort.SetConnectionString("COM6:9600,n,8,1");
			Assert.Equal(BaudRate.CBR_9600, objPort.Settings.BaudRate);
			// The handler was attached after Open connected, so this one event is the move to
			// COM6. Re-applying settings on the same port raises none.
			Assert.Equal(1, iConnects);
		}
	}
}
