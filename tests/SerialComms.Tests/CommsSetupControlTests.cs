/*
 * Checks a CommsSetupControl hosted on a real Form: what it shows from the settings it is given,
 * what it hands back, when it raises OnSettingsChanged, and how the valid and visible flags
 * disable, hide and shrink it. Each test builds a form and adds the panel. Most go through Show;
 * one adds it by hand so a handler is attached first. The tests then reach the child controls by
 * name with Find and read or set them. The PortPair fixture supplies the port list, and the shared
 * m_objSettings is only ever passed in, never changed.
 */
using System.Linq;
using System.Windows.Forms;
using Valmebex.SerialComms;
using Xunit;

/// <summary>
/// The settings panel on a form, with the ports of the socat pair as the machine's ports.
/// </summary>
[Collection("Ports")]
public class CommsSetupControlTests
{
	/// <summary>
	/// The first test expects these values to show as "6", "19200", "2", "7" and "2" in the combo
	/// boxes, with DTR/DSR unticked and RTS/CTS and XON/XOFF ticked.
	/// </summary>
	private static readonly SerialPortSettings	m_objSettings	= new SerialPortSettings(6, BaudRate.CBR_19200, Parity.Even, 7, StopBits.TwoStopBits, FlowControl.RTSCTS | FlowControl.XONXOFF);

	/// <summary>
	/// The pair's fixture sets COMPORT_DIR before the panel builds its port list.
	/// </summary>
	public CommsSetupControlTests(PortPair objPair)
	{
	}

	/// <summary>
	/// The form is shown before any assertion because a child's Visible only reads true once its
	/// form is on screen, which the flag test depends on.
	/// </summary>
	private static CommsSetupControl Show(Form objForm, ControlFlags eValidFlags, ControlFlags eVisibleFlags)
	{
		CommsSetupControl	objPanel	= new CommsSetupControl(m_objSettings, eValidFlags, eVisibleFlags);
		objForm.Controls.Add(objPanel);
		objForm.Show();
		return objPanel;
	}

	/// <summary>
	/// Searching all children reaches controls nested inside grpFlowControl. Single throws if a
	/// name is missing or used twice, so a renamed control fails the test instead of being skipped.
	/// </summary>
	private static T Find<T>(Control objPanel, string strName) where T : Control
	{
		return (T) objPanel.Controls.Find(strName, true).Single();
	}

	[Fact]
	public void PanelShowsItsSettingsAndReturnsTheChosenOnes()
	{
		using (Form objForm = new Form())
		{
			CommsSetupControl	objPanel	= Show(objForm, ControlFlags.Everything, ControlFlags.Everything);
			Assert.Equal(new object[] { "6", "19200", "2", "7", "2" }, new[] { "cboPort", "cboBaudRate", "cboParity", "cboDataBits", "cboStopBits" }.Select(s => Find<ComboBox>(objPanel, s).SelectedValue));
			Assert.Equal(new[] { false, true, true }, new[] { "chkDTRDSR", "chkRTSCTS", "chkXONXOFF" }.Select(s => Find<CheckBox>(objPanel, s).Checked));

			Find<ComboBox>(objPanel, "cboBaudRate").SelectedValue	= "9600";
			Find<ComboBox>(objPanel, "cboParity").SelectedValue		= "0";
			Find<CheckBox>(objPanel, "chkDTRDSR").Checked			= true;
			Find<CheckBox>(objPanel, "chkXONXOFF").Checked			= false;
			// Port, data bits and stop bits keep their initial values, parity "0" gives "n", and
			// the flow part now reflects DTR/DSR and RTS/CTS with XON/XOFF gone.
			Assert.Equal("COM6:9600,n,7,2,dr", SerialPort.GetConnectionString(objPanel.GetNewSettings()));

			// The panel must still report port 6, so an edit made through the returned settings
			// may not reach it.
			objPanel.SerialPortSettings.Port	= 5;
			Assert.Equal(6, objPanel.SerialPortSettings.Port);
		}
	}

	[Fact]
	public void PortListHoldsThePortsThatExist()
	{
		using (Form objForm = new Form())
		{
			CommsSetupControl	objPanel	= Show(objForm, ControlFlags.Everything, ControlFlags.Everything);
			ComboBox			cboPort		= Find<ComboBox>(objPanel, "cboPort");
			// Only COM5 and COM6 exist in the fixture's folder, so the list holds exactly those
			// two.
			Assert.Equal(new[] { "COM5:", "COM6:" }, cboPort.Items.Cast<ComboItem>().Select(ci => ci.Value));

			objPanel.Port	= 5;
			Assert.Equal(5, objPanel.Port);
			Assert.Equal("COM5:", cboPort.Text);
		}
	}

	[Fact]
	public void OnlyChoosingAPortRaisesSettingsChanged()
	{
		using (Form objForm = new Form())
		{
			int					iChanges	= 0;
			// Built without Show so the handler is in place before showing and Initialise could
			// raise anything.
			CommsSetupControl	objPanel	= new CommsSetupControl(m_objSettings, ControlFlags.Everything, ControlFlags.Everything);
			objPanel.OnSettingsChanged		+= () => iChanges++;
			objForm.Controls.Add(objPanel);
			objForm.Show();
			// Re-initialising a shown panel counts no change, and the single Port assignment below
			// counts exactly one.
			objPanel.Initialise(new SerialPortSettings(), ControlFlags.Everything, ControlFlags.Everything);
			Assert.Equal(0, iChanges);

			objPanel.Port	= 6;
			Assert.Equal(1, iChanges);
		}
	}

	[Fact]
	public void ValidFlagsDisableAndVisibleFlagsHide()
	{
		using (Form objForm = new Form())
		{
			// With only BaudRate valid but everything visible, every other control stays on screen
			// yet greyed out.
			CommsSetupControl	objPanel	= Show(objForm, ControlFlags.BaudRate, ControlFlags.Everything);
			string[]			arOthers	= { "cboParity", "lblDataBits", "cboStopBits", "grpFlowControl" };
			Assert.True(Find<Control>(objPanel, "cboBaudRate").Enabled);
			Assert.All(arOthers, s => Assert.False(Find<Control>(objPanel, s).Enabled));
			Assert.All(arOthers, s => Assert.True(Find<Control>(objPanel, s).Visible));

			// The panel is moved first so the height check below holds for a panel that is not at
			// the form's origin.
			objPanel.Top	= 100;
			objPanel.Initialise(m_objSettings, ControlFlags.Everything, ControlFlags.BaudRate);
			Assert.True(Find<Control>(objPanel, "cboParity").Enabled);
			Assert.All(arOthers, s => Assert.False(Find<Control>(objPanel, s).Visible));
			Control	cboPort		= Find<Control>(objPanel, "cboPort");
			// With only the baud rate visible, the panel ends below cboBaudRate by the same margin
			// that cboPort sits from its top.
			Assert.Equal(Find<Control>(objPanel, "cboBaudRate").Bottom + cboPort.Top, objPanel.Height);
		}
	}
}
