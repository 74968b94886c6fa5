/*
 * A small Windows Forms terminal built on SerialPort. The constructor configures the port, loads
 * its stored settings into a CommsSetupControl and lays out the form. The Connect button toggles
 * the connection and saves the settings only after a connect succeeds. The Send button writes one
 * line and appends one reply. Any SerialCommsException is shown to the user instead of escaping
 * the handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Valmebex.SerialComms;

namespace Valmebex.SerialTerminal
{
	/// <summary>
	/// Picks the port's settings, connects, sends a line and shows the reply. Ctrl+Alt+F8 shows
	/// the traffic; the last settings connected with come back at the next start.
	/// </summary>
	public class TerminalForm : Form
	{
		private			SerialPort			m_objPort;
		private			CommsSetupControl	m_pnlSettings;
		private			Button				btnConnect			= new Button();
		private			TextBox				txtLine				= new TextBox();
		private			Button				btnSend				= new Button();
		private			TextBox				txtReplies			= new TextBox();

		public			TerminalForm()
		{
			m_objPort								= new SerialPort(this);
			m_objPort.OutputConsoleText				= true;
			// Send appends this terminator to every write, so a typed ATI goes out followed by a
			// carriage return.
			m_objPort.OutgoingStringTerminator		= "\r";
			m_objPort.RegistryPath					= @"Software\Valmebex\SerialTerminal";
			// RegistryPath must be set before this call, since it names where the settings are
			// read from. The call also comes before the panel is built, so the panel starts with
			// the retrieved values.
			m_objPort.RetrieveSettings();

			m_pnlSettings							= new CommsSetupControl(m_objPort.Settings, ControlFlags.Everything, ControlFlags.Everything);

			btnConnect.Text							= "Connect";
			btnConnect.Location						= new Point(236, 8);
			btnConnect.Width						= 80;
			btnConnect.Click						+= new EventHandler(btnConnect_Click);
			txtLine.Location						= new Point(8, 256);
			txtLine.Width							= 220;
			btnSend.Text							= "Send";
			btnSend.Location						= new Point(236, 254);
			btnSend.Width							= 80;
			btnSend.Click							+= new EventHandler(btnSend_Click);
			txtReplies.Location						= new Point(8, 286);
			txtReplies.Size							= new Size(308, 150);
			txtReplies.Multiline					= true;
			txtReplies.ReadOnly						= true;
			txtReplies.ScrollBars					= ScrollBars.Vertical;

			Controls.AddRange(new Control[] { m_pnlSettings, btnConnect, txtLine, btnSend, txtReplies });
			ClientSize								= new Size(324, 444);
			Text									= "Serial terminal";
		}

		private			void			btnConnect_Click	(object sender, EventArgs e)
		{
			try
			{
				if (m_objPort.IsConnected)
				{
					m_objPort.Disconnect();
				}
				else
				{
					// StoreSettings is reached only when Connect does not throw, so settings that
					// failed to connect are never saved.
					m_objPort.Connect(this, m_pnlSettings.GetNewSettings());
					m_objPort.StoreSettings();
				}
			}
			catch (SerialCommsException ex)
			{
				MessageBox.Show(ex.Message);
			}
			// This line also runs after the catch, so the label follows the port's real state even
			// when Connect or Disconnect failed.
			btnConnect.Text							= m_objPort.IsConnected ? "Disconnect" : "Connect";
		}

		private			void			btnSend_Click		(object sender, EventArgs e)
		{
			try
			{
				m_objPort.SendString(txtLine.Text);
				txtReplies.AppendText(m_objPort.ReadString() + Environment.NewLine);
			}
			catch (SerialCommsException ex)
			{
				// A failure from either call goes into the reply box as a line of its own, not
				// into a dialog.
				txtReplies.AppendText(ex.Message + Environment.NewLine);
			}
		}

		/// <summary>
		/// Windows Forms needs a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		static			void			Main				()
		{
			Application.Run(new TerminalForm());
		}
	}
}
