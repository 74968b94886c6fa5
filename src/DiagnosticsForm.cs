using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valmebex.Diagnostics
{
	/// <summary>
	/// Log of a port's traffic. Each kind is logged only while its box is ticked; closing the
	/// window with its close box only hides it, so it can be shown again.
	/// </summary>
	public class DiagnosticsForm : Form
	{
		public			CheckBox		cbTX				= new CheckBox();
		public			CheckBox		cbRX				= new CheckBox();
		public			CheckBox		cbDescription		= new CheckBox();
		public			CheckBox		cbDuplex			= new CheckBox();
		private			RichTextBox		rtbLog				= new RichTextBox();

		public			DiagnosticsForm()
		{
			FlowLayoutPanel	pnlKinds		= new FlowLayoutPanel();

			AddCheckBox(pnlKinds, cbTX, "TX");
			AddCheckBox(pnlKinds, cbRX, "RX");
			AddCheckBox(pnlKinds, cbDescription, "Descriptions");
			AddCheckBox(pnlKinds, cbDuplex, "Duplex");
			pnlKinds.Dock					= DockStyle.Top;
			pnlKinds.Height					= 30;

			rtbLog.Dock						= DockStyle.Fill;
			rtbLog.ReadOnly					= true;

			Controls.Add(rtbLog);
			Controls.Add(pnlKinds);
			Text							= "Serial diagnostics";
			Size							= new Size(500, 400);

			// The log keeps colours only once it has its window, so it gets one before any text
			IntPtr			hLog			= rtbLog.Handle;
		}

		private			void			AddCheckBox			(FlowLayoutPanel pnlKinds, CheckBox cbKind, string strText)
		{
			cbKind.Text						= strText;
			cbKind.Checked					= true;
			pnlKinds.Controls.Add(cbKind);
		}

		/// <summary>
		/// Appends the text to the log in the given colour.
		/// </summary>
		public			void			AddString			(string strValue, Color clrText)
		{
			rtbLog.SelectionStart			= rtbLog.TextLength;
			rtbLog.SelectionLength			= 0;
			rtbLog.SelectionColor			= clrText;
			rtbLog.AppendText(strValue);
		}

		protected override	void		OnFormClosing		(FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel					= true;
				Hide();
			}
			base.OnFormClosing(e);
		}
	}
}
