/*
 * Runs on the "Ports" collection, so every test shares one PortPair whose COM5 feeds COM6. The
 * first test checks what the diagnostics log records, the per-kind checkboxes and the Ctrl+Alt+F8
 * toggle. The second test round-trips stored settings between two SerialPort objects.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Valmebex.SerialComms;
using Xunit;

/// <summary>
/// The diagnostics window of a port owned by a form, and the port's stored settings.
/// </summary>
[Collection("Ports")]
public class DiagnosticsTests
{
	/// <summary>
	/// Taking the fixture makes xUnit create the pair, and set COMPORT_DIR, before any port here is
	/// opened. The instance itself is not used.
	/// </summary>
	public DiagnosticsTests(PortPair objPair)
	{
	}

	[Fact]
	public void TrafficIsLoggedByKindAndTheKeysShowTheWindow()
	{
		using (Form objOwner = new Form())
		using (SerialPort objPort = new SerialPort(objOwner))
		using (SerialPort objDevice = PortPair.Open(6))
		{
			TextBox	txtInput	= new TextBox();
			// The box sits inside a Panel, so the keys must work from a control nested below the
			// owner's top level.
			objOwner.Controls.Add(new Panel { Controls = { txtInput } });
			objOwner.Show();
			objPort.OutputConsoleText			= true;
			objPort.OutgoingStringTerminator	= "\r";
			// COM5 is the side whose bytes come out of COM6, where objDevice listens.
			objPort.Connect(objOwner, 5);
			RichTextBox	rtbLog		= objPort.DiagnosticsForm.Controls.OfType<RichTextBox>().Single();

			objPort.SendString("ATI");
			objDevice.SendString("OK\r");
			Assert.Equal("OK", objPort.ReadString());
			// The carriage return appears by its control-character name in braces, both in the
			// sent ATI and in the reply.
			Assert.Matches(@"\*\*\* Connected \*\*\*\s+ATI\{CR\}\s+OK\{CR\}", rtbLog.Text);

			objPort.DiagnosticsForm.cbRX.Checked	= false;
			objDevice.SendString("NO\r");
			Assert.Equal("NO", objPort.ReadString());
			// Unticking RX stops the logging only: ReadString still returns the reply.
			Assert.DoesNotContain("NO", rtbLog.Text);

			// Reflection calls the protected OnKeyDown, which raises KeyDown on the nested box as
			// a real key press would.
			Action	PressCtrlAltF8	= () => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(txtInput, new object[] { new KeyEventArgs(Keys.Control | Keys.Alt | Keys.F8) });
			Assert.False(objPort.DiagnosticsVisible);
			PressCtrlAltF8();
			Assert.True(objPort.DiagnosticsVisible);

			// Closing the window hides it, and the keys bring it back; closing the owner disconnects
			objPort.DiagnosticsForm.Close();
			Assert.False(objPort.DiagnosticsVisible);
			PressCtrlAltF8();
			Assert.True(objPort.DiagnosticsVisible);
			objOwner.Close();
			Assert.False(objPort.IsConnected);
		}
	}

	[Fact]
	public void StoredSettingsAreRetrievedByANewPort()
	{
		string		strPath		= @"Software\Valmebex\SerialCommsTests\" + Guid.NewGuid().ToString("N");
		SerialPort	objStored	= new SerialPort { RegistryPath = strPath };
		SerialPort	objRetrieved	= new SerialPort { RegistryPath = strPath };

		objRetrieved.RetrieveSettings();
		// With nothing stored yet, the port reads back the SerialPortSettings defaults: port 1,
		// 9600, no parity, 8 data bits, one stop bit.
		Assert.Equal("COM1:9600,n,8,1", objRetrieved.GetConnectionString());

		objStored.SetConnectionString("COM6:19200,e,7,2,x");
		// Using two separate objects proves that the values pass through the store rather than
		// through shared memory.
		objStored.StoreSettings();
		objRetrieved.RetrieveSettings();
		Assert.Equal("COM6:19200,e,7,2,x", objRetrieved.GetConnectionString());
		Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(strPath);
	}
}
