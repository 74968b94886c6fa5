/*
 * Presents serial-port settings for editing in a Windows Forms control and reads the user's
 * choices back. A static constructor runs once and probes COM1 to COM99, keeping the ports that
 * open in a list that every instance shares. Each instance binds that list, and lists built from
 * the BaudRate, Parity and StopBits enums, to drop-down combos, and selects items by a string ID.
 * Settings come in through the SerialPortSettings property or Initialise, which copy them and push
 * them into the controls. They go out through GetNewSettings, which writes the selections back.
 * m_Loading is held true during setup so that selection changes made by the code do not raise
 * OnSettingsChanged.
 */
using System;
using System.Collections;
using System.Drawing;
using System.ComponentModel;

using System.Windows.Forms;

using Valmebex.Win32;
using Valmebex.SerialComms;

namespace Valmebex.SerialComms
{
	public class CommsSetupControl : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Raised only by cboPort_SelectedValueChanged, so only a change of port raises it; the
		/// other combos and the checkboxes never do.
		/// </summary>
		public delegate void SettingsChanged();
		public event SettingsChanged OnSettingsChanged;

		/// <summary>
		/// The control's own copy of the settings. GetNewSettings updates this same instance and
		/// returns it.
		/// </summary>
		private SerialPortSettings m_objSerialPortSettings  = null;
		public SerialPortSettings SerialPortSettings
		{
			get
			{
				// Returns a copy, so changes the caller makes do not reach the control until the
				// copy is assigned back.
				return m_objSerialPortSettings.Clone();
			}
			
			set
			{
				// Stores a copy of the value (a null value throws here) and then reselects the
				// combos and checkboxes to match it.
				m_objSerialPortSettings = value.Clone();
				PopulateControls();
			}
		}

		private ControlFlags m_eValidControlFlags   = ControlFlags.Everything; 
		public ControlFlags ValidControlFlags
		{
			get
			{
				return m_eValidControlFlags;
			} 
		
			set
			{ 
				// The BaudRate flag gates only the baud label and combo. The Others flag gates
				// parity, data bits, stop bits and the flow-control group. The port combo is never
				// affected. Only Enabled changes here; AdjustSize still sizes the control from
				// VisibleControlFlags.
				bool checkIt = ((value & ControlFlags.BaudRate) == ControlFlags.BaudRate);
				lblBaudRate.Enabled = checkIt;
				cboBaudRate.Enabled = checkIt;

				checkIt = ((value & ControlFlags.Others) == ControlFlags.Others);
				cboParity.Enabled = checkIt;
				lblParity.Enabled = checkIt;
				cboDataBits.Enabled = checkIt;
				lblDataBits.Enabled = checkIt;
				cboStopBits.Enabled = checkIt;
				lblStopBits.Enabled = checkIt;
				grpFlowControl.Enabled = checkIt;

				m_eValidControlFlags = value;
				AdjustSize();
			}
		}

		private ControlFlags m_eVisibleControlFlags = ControlFlags.Everything;
		public ControlFlags VisibleControlFlags
		{
			get
			{
				return m_eVisibleControlFlags;
			} 
		
			set
			{ 
				// Uses the same grouping as ValidControlFlags but toggles Visible, and AdjustSize
				// then shrinks the height to drop the hidden sections.
				bool checkIt = ((value & ControlFlags.BaudRate) == ControlFlags.BaudRate);
				lblBaudRate.Visible = checkIt;
				cboBaudRate.Visible = checkIt;

				checkIt = ((value & ControlFlags.Others) == ControlFlags.Others);
				cboParity.Visible = checkIt;
				lblParity.Visible = checkIt;
				cboDataBits.Visible = checkIt;
				lblDataBits.Visible = checkIt;
				cboStopBits.Visible = checkIt;
				lblStopBits.Visible = checkIt;
				grpFlowControl.Visible = checkIt;

				m_eVisibleControlFlags = value;
				AdjustSize();
			}
		}

		private System.Windows.Forms.GroupBox grpFlowControl;
		private System.Windows.Forms.CheckBox chkXONXOFF;
		private System.Windows.Forms.CheckBox chkRTSCTS;
		private System.Windows.Forms.CheckBox chkDTRDSR;
		private System.Windows.Forms.ComboBox cboStopBits;
		private System.Windows.Forms.Label lblStopBits;
		private System.Windows.Forms.ComboBox cboDataBits;
		private System.Windows.Forms.Label lblDataBits;
		private System.Windows.Forms.ComboBox cboParity;
		private System.Windows.Forms.Label lblParity;
		private System.Windows.Forms.ComboBox cboBaudRate;
		private System.Windows.Forms.Label lblBaudRate;
		private System.Windows.Forms.ComboBox cboPort;
		private System.Windows.Forms.Label lblPort;

        // Required designer variable.
        private System.ComponentModel.Container components = null;

		/// <summary>
		/// True while the constructor or Initialise is filling the controls, so that the selection
		/// changes this causes do not fire OnSettingsChanged.
		/// </summary>
		bool            m_Loading               = false;
		/// <summary>
		/// Static, so the probe runs once and every instance's port combo binds to this same list.
		/// </summary>
		static ArrayList m_arCOMPorts = new ArrayList();
		static bool         m_Init              = false;


        /// <summary>
        /// Builds the shared port list once. Each number from 1 to 99 whose port opens becomes an
        /// item; COM1 has ID "1" and display "COM1:".
        /// </summary>
        static CommsSetupControl()
        {
            // The lock and the m_Init check make sure the list is filled only once.
            lock (m_arCOMPorts)
            {
                if (!m_Init)
                {
                    for (int intIdx = 1; intIdx <= 99; intIdx++)
                    {
                        String strPort = String.Format("COM{0}:", intIdx);

                        // The port is opened with ShareMode.None and OPEN_EXISTING, so a port that
                        // is absent or already held open elsewhere fails to open and is left out.
                        // The list therefore shows only the ports that could be opened when the
                        // class was first used.
                        IntPtr pHandle = Win32API.CreateFile(strPort,
                            (GenericRights.GENERIC_READ | GenericRights.GENERIC_WRITE),
                            ShareMode.None, CreationDisposition.OPEN_EXISTING, FileAttributes.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);

                        if (!Win32API.IsValidHandle(pHandle)) continue;

                        // The handle is closed at once, so the probe does not keep the port open.
                        Win32API.CloseHandle(pHandle);

                        // The ID is the bare number, such as "3", so that it matches the
                        // SerialPortSettings.Port.ToString() value SetupControls selects by; the
                        // display text is "COM3:".
                        m_arCOMPorts.Add(new ComboItem(intIdx.ToString(), strPort));
                    }

                    m_Init = true;
                }
            }
        }

		public CommsSetupControl()
			: this(new SerialPortSettings(), ControlFlags.Everything, ControlFlags.Everything)
        {
        }

		/// <summary>
		/// InitializeComponent must run before the flag setters, because they touch the child
		/// controls it creates. Any exception is shown in a message box and not rethrown, so the
		/// control can be left partly set up.
		/// </summary>
		public CommsSetupControl(SerialPortSettings a_objSerialPortSettings, ControlFlags eValidFlags, ControlFlags eVisibleFlags)
		{
			try
			{
				m_Loading           = true;
				InitializeComponent();
				ValidControlFlags   = eValidFlags;
				VisibleControlFlags = eVisibleFlags;
				this.SerialPortSettings = a_objSerialPortSettings;

				SetupControls();
				PopulateControls();
				m_Loading = false;
			}
			catch (Exception ex)
			{
				MessageBox.Show( ex.Message );
			}
		}

		/// <summary>
		/// Re-initialises an existing instance without recreating its child controls. SetupControls
		/// rebinds every combo to freshly built lists.
		/// </summary>
		public void Initialise(SerialPortSettings a_objSerialPortSettings, ControlFlags eValidFlags, ControlFlags eVisibleFlags)
		{
			try
			{
				m_Loading = true;
				ValidControlFlags = eValidFlags;
				VisibleControlFlags = eVisibleFlags;
				this.SerialPortSettings = a_objSerialPortSettings;

				SetupControls();
				PopulateControls();
				m_Loading = false;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

        /// Clean up any resources being used.
        protected override void Dispose( bool disposing )
        {
            if (disposing)
            {
                if ( components != null )
                  components.Dispose();
            }
            base.Dispose( disposing );
        }

		#region WindowsFormsDesigner generated code
		/// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        private void InitializeComponent()
        {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CommsSetupControl));
			this.grpFlowControl = new System.Windows.Forms.GroupBox();
			this.chkXONXOFF = new System.Windows.Forms.CheckBox();
			this.chkRTSCTS = new System.Windows.Forms.CheckBox();
			this.chkDTRDSR = new System.Windows.Forms.CheckBox();
			this.cboStopBits = new System.Windows.Forms.ComboBox();
			this.lblStopBits = new System.Windows.Forms.Label();
			this.cboDataBits = new System.Windows.Forms.ComboBox();
			this.lblDataBits = new System.Windows.Forms.Label();
			this.cboParity = new System.Windows.Forms.ComboBox();
			this.lblParity = new System.Windows.Forms.Label();
			this.cboBaudRate = new System.Windows.Forms.ComboBox();
			this.lblBaudRate = new System.Windows.Forms.Label();
			this.cboPort = new System.Windows.Forms.ComboBox();
			this.lblPort = new System.Windows.Forms.Label();
			this.grpFlowControl.SuspendLayout();
			this.SuspendLayout();
			// 
			// grpFlowControl
			// 
			this.grpFlowControl.AccessibleDescription = null;
			this.grpFlowControl.AccessibleName = null;
			resources.ApplyResources(this.grpFlowControl, "grpFlowControl");
			this.grpFlowControl.BackgroundImage = null;
			this.grpFlowControl.Controls.Add(this.chkXONXOFF);
			this.grpFlowControl.Controls.Add(this.chkRTSCTS);
			this.grpFlowControl.Controls.Add(this.chkDTRDSR);
			this.grpFlowControl.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.grpFlowControl.Font = null;
			this.grpFlowControl.Name = "grpFlowControl";
			this.grpFlowControl.TabStop = false;
			// 
			// chkXONXOFF
			// 
			this.chkXONXOFF.AccessibleDescription = null;
			this.chkXONXOFF.AccessibleName = null;
			resources.ApplyResources(this.chkXONXOFF, "chkXONXOFF");
			this.chkXONXOFF.BackgroundImage = null;
			this.chkXONXOFF.Font = null;
			this.chkXONXOFF.Name = "chkXONXOFF";
			// 
			// chkRTSCTS
			// 
			this.chkRTSCTS.AccessibleDescription = null;
			this.chkRTSCTS.AccessibleName = null;
			resources.ApplyResources(this.chkRTSCTS, "chkRTSCTS");
			this.chkRTSCTS.BackgroundImage = null;
			this.chkRTSCTS.Font = null;
			this.chkRTSCTS.Name = "chkRTSCTS";
			// 
			// chkDTRDSR
			// 
			this.chkDTRDSR.AccessibleDescription = null;
			this.chkDTRDSR.AccessibleName = null;
			resources.ApplyResources(this.chkDTRDSR, "chkDTRDSR");
			this.chkDTRDSR.BackgroundImage = null;
			this.chkDTRDSR.Font = null;
			this.chkDTRDSR.Name = "chkDTRDSR";
			// 
			// cboStopBits
			// 
			this.cboStopBits.AccessibleDescription = null;
			this.cboStopBits.AccessibleName = null;
			resources.ApplyResources(this.cboStopBits, "cboStopBits");
			this.cboStopBits.BackgroundImage = null;
			this.cboStopBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboStopBits.Font = null;
			this.cboStopBits.Name = "cboStopBits";
			// 
			// lblStopBits
			// 
			this.lblStopBits.AccessibleDescription = null;
			this.lblStopBits.AccessibleName = null;
			resources.ApplyResources(this.lblStopBits, "lblStopBits");
			this.lblStopBits.Font = null;
			this.lblStopBits.Name = "lblStopBits";
			// 
			// cboDataBits
			// 
			this.cboDataBits.AccessibleDescription = null;
			this.cboDataBits.AccessibleName = null;
			resources.ApplyResources(this.cboDataBits, "cboDataBits");
			this.cboDataBits.BackgroundImage = null;
			this.cboDataBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboDataBits.Font = null;
			this.cboDataBits.Name = "cboDataBits";
			// 
			// lblDataBits
			// 
			this.lblDataBits.AccessibleDescription = null;
			this.lblDataBits.AccessibleName = null;
			resources.ApplyResources(this.lblDataBits, "lblDataBits");
			this.lblDataBits.Font = null;
			this.lblDataBits.Name = "lblDataBits";
			// 
			// cboParity
			// 
			this.cboParity.AccessibleDescription = null;
			this.cboParity.AccessibleName = null;
			resources.ApplyResources(this.cboParity, "cboParity");
			this.cboParity.BackgroundImage = null;
			this.cboParity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboParity.Font = null;
			this.cboParity.Name = "cboParity";
			// 
			// lblParity
			// 
			this.lblParity.AccessibleDescription = null;
			this.lblParity.AccessibleName = null;
			resources.ApplyResources(this.lblParity, "lblParity");
			this.lblParity.Font = null;
			this.lblParity.Name = "lblParity";
			// 
			// cboBaudRate
			// 
			this.cboBaudRate.AccessibleDescription = null;
			this.cboBaudRate.AccessibleName = null;
			resources.ApplyResources(this.cboBaudRate, "cboBaudRate");
			this.cboBaudRate.BackgroundImage = null;
			this.cboBaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboBaudRate.Font = null;
			this.cboBaudRate.Name = "cboBaudRate";
			// 
			// lblBaudRate
			// 
			this.lblBaudRate.AccessibleDescription = null;
			this.lblBaudRate.AccessibleName = null;
			resources.ApplyResources(this.lblBaudRate, "lblBaudRate");
			this.lblBaudRate.Font = null;
			this.lblBaudRate.Name = "lblBaudRate";
			// 
			// cboPort
			// 
			this.cboPort.AccessibleDescription = null;
			this.cboPort.AccessibleName = null;
			resources.ApplyResources(this.cboPort, "cboPort");
			this.cboPort.BackgroundImage = null;
			this.cboPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboPort.Font = null;
			this.cboPort.Name = "cboPort";
			this.cboPort.SelectedValueChanged += new System.EventHandler(this.cboPort_SelectedValueChanged);
			// 
			// lblPort
			// 
			this.lblPort.AccessibleDescription = null;
			this.lblPort.AccessibleName = null;
			resources.ApplyResources(this.lblPort, "lblPort");
			this.lblPort.Font = null;
			this.lblPort.Name = "lblPort";
			// 
			// CommsSetupControl
			// 
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.BackgroundImage = null;
			this.Controls.Add(this.grpFlowControl);
			this.Controls.Add(this.cboStopBits);
			this.Controls.Add(this.lblStopBits);
			this.Controls.Add(this.cboDataBits);
			this.Controls.Add(this.lblDataBits);
			this.Controls.Add(this.cboParity);
			this.Controls.Add(this.lblParity);
			this.Controls.Add(this.cboBaudRate);
			this.Controls.Add(this.lblBaudRate);
			this.Controls.Add(this.cboPort);
			this.Controls.Add(this.lblPort);
			this.Font = null;
			this.Name = "CommsSetupControl";
			this.grpFlowControl.ResumeLayout(false);
			this.ResumeLayout(false);

        }
		#endregion

		private void cboPort_SelectedValueChanged(object sender, System.EventArgs e)
		{
			// m_Loading and a missing subscriber both suppress the event.
			if (!m_Loading && (OnSettingsChanged != null)) 
			{
				OnSettingsChanged();
			}
		}

		private void SetupControls()
		{
			Cursor oldCursor = Cursor.Current;
			// The wait cursor is shown while the lists are built and bound, and the old cursor is
			// restored at the end.
			Cursor.Current = Cursors.WaitCursor;

			// Setup combo boxes
			if (m_arCOMPorts.Count > 0)
			{
				// The combos bind DisplayMember to ComboItem.Value and ValueMember to
				// ComboItem.ID, so a selection is made and read through the ID string.
				cboPort.DataSource = m_arCOMPorts;
				cboPort.DisplayMember = "Value";
				cboPort.ValueMember = "ID";
				cboPort.SelectedValue = m_objSerialPortSettings.Port.ToString();
			}
			else
			{
				// With no ports found, the combo is disabled and has no items, so the Port getter
				// falls back to 1 and GetNewSettings leaves the settings unchanged.
				cboPort.Enabled = false;
			}

			int i;
			ArrayList arCombo = new ArrayList();
			foreach (Int32 iVal in Enum.GetValues(typeof(BaudRate)))
			{
				string strVal = iVal.ToString();

				// Rates of 50000 or more are shown in thousands. For example, 115200 is shown as
				// "115.2k" and 9600 stays "9600". The ID stays the plain integer, so
				// GetNewSettings can convert it back.
				if (iVal >= 50000)
					strVal = (Convert.ToDouble(iVal) / 1000).ToString() + "k";
				arCombo.Add(new ComboItem(iVal.ToString(), strVal));
			}
			cboBaudRate.DataSource = arCombo;
			cboBaudRate.DisplayMember = "Value";
			cboBaudRate.ValueMember = "ID";
			cboBaudRate.SelectedValue = Convert.ToInt32(m_objSerialPortSettings.BaudRate).ToString();

			arCombo = new ArrayList();
			foreach (Parity eVal in Enum.GetValues(typeof(Parity)))
			{
				// The ID is the parity's numeric value and the display text is the enum name.
				arCombo.Add(new ComboItem(Convert.ToByte(eVal).ToString(), eVal.ToString()));
			}
			cboParity.DataSource = arCombo;
			cboParity.DisplayMember = "Value";
			cboParity.ValueMember = "ID";
			cboParity.SelectedValue = Convert.ToByte( m_objSerialPortSettings.Parity).ToString();

			arCombo = new ArrayList();
			// Data bits are offered as 5 through 8.
			for(i = 5; i <= 8; i++)
			{
				arCombo.Add(new ComboItem(i.ToString(), i.ToString()));
			}
			cboDataBits.DataSource = arCombo;
			cboDataBits.DisplayMember = "Value";
			cboDataBits.ValueMember = "ID";
			cboDataBits.SelectedValue = m_objSerialPortSettings.DataBits.ToString();

			arCombo = new ArrayList();
			string strStopBits;
			foreach (StopBits eVal in Enum.GetValues(typeof(StopBits)))
			{
				strStopBits = "";
				// A StopBits value not named here gets empty display text but still keeps its
				// numeric ID.
				switch ( eVal )
				{
					case StopBits.OneStopBit:
						strStopBits = "1";
						break;
					case StopBits.OnePt5StopBits:
						strStopBits = "1.5";
						break;
					case StopBits.TwoStopBits:
						strStopBits = "2";
						break;
				}
				arCombo.Add(new ComboItem(Convert.ToByte(eVal).ToString(), strStopBits));
			}
			cboStopBits.DataSource = arCombo;
			cboStopBits.DisplayMember = "Value";
			cboStopBits.ValueMember = "ID";
			cboStopBits.SelectedValue = Convert.ToByte(m_objSerialPortSettings.StopBits).ToString();

			Cursor.Current = oldCursor;
		}


		private void PopulateControls()
		{
			cboPort.SelectedValue = m_objSerialPortSettings.Port.ToString();
			cboBaudRate.SelectedValue = Convert.ToInt32(m_objSerialPortSettings.BaudRate).ToString();
			cboParity.SelectedValue = Convert.ToByte(m_objSerialPortSettings.Parity).ToString();
			cboDataBits.SelectedValue = m_objSerialPortSettings.DataBits.ToString();
			cboStopBits.SelectedValue = Convert.ToByte(m_objSerialPortSettings.StopBits).ToString();

			// Each checkbox reflects its own FlowControl bit, so any combination of the three can
			// be shown.
			chkDTRDSR.Checked = ((m_objSerialPortSettings.FlowControl & FlowControl.DTRDSR) == FlowControl.DTRDSR);
			chkRTSCTS.Checked = ((m_objSerialPortSettings.FlowControl & FlowControl.RTSCTS) == FlowControl.RTSCTS);
			chkXONXOFF.Checked = ((m_objSerialPortSettings.FlowControl & FlowControl.XONXOFF) == FlowControl.XONXOFF);
		}

		public byte Port
		{
			get
			{
				// Returns 1 when nothing is selected, as happens when no port was found.
				if (cboPort.SelectedIndex >= 0)
					return Convert.ToByte(cboPort.SelectedValue);
				else return 1;
			}
			set
			{
				//find the item and select it
				foreach (ComboItem ci in cboPort.Items)
				{
					// Matches by ID string. A value with no matching item leaves the current
					// selection unchanged.
					if (ci.ID == value.ToString())
					{
						cboPort.SelectedItem = ci;
						return;
					}
				}
			}
		}

		public SerialPortSettings GetNewSettings()
        {
			// The settings are written back only when all five combos have a selection. Otherwise
			// the stored settings are returned unchanged, checkboxes included.
			if (cboPort.SelectedIndex >= 0 && cboBaudRate.SelectedIndex >= 0 && cboParity.SelectedIndex >= 0
					&& cboDataBits.SelectedIndex >= 0 && cboStopBits.SelectedIndex >= 0)
			{
				m_objSerialPortSettings.Port        = Convert.ToByte(cboPort.SelectedValue);
				m_objSerialPortSettings.BaudRate    = (BaudRate)Convert.ToInt32(cboBaudRate.SelectedValue);
				m_objSerialPortSettings.Parity      = (Parity)Convert.ToByte(cboParity.SelectedValue);
				m_objSerialPortSettings.DataBits    = Convert.ToByte(cboDataBits.SelectedValue);
				m_objSerialPortSettings.StopBits    = (StopBits)Convert.ToByte(cboStopBits.SelectedValue);
				// FlowControl is reset before the checked bits are ORed in, so an unchecked box
				// clears its flag.
				m_objSerialPortSettings.FlowControl = FlowControl.None;
				if (chkDTRDSR.Checked)
					m_objSerialPortSettings.FlowControl |= FlowControl.DTRDSR;
				if (chkRTSCTS.Checked)
					m_objSerialPortSettings.FlowControl |= FlowControl.RTSCTS;
				if (chkXONXOFF.Checked)
					m_objSerialPortSettings.FlowControl |= FlowControl.XONXOFF;
			}
			// Returns the internal instance, not a copy, unlike the SerialPortSettings getter, so
			// changes the caller makes alter the control's stored settings.
			return m_objSerialPortSettings;
		}

		private void AdjustSize()
		{
			
			// The height runs to the bottom of the lowest visible section. Others is checked
			// first, so when both sections are visible the flow-control group's bottom is used,
			// and when neither is visible the port combo's bottom is used.
			int sizeAdjustment = cboPort.Bottom;
			
			if ((VisibleControlFlags & ControlFlags.Others) == ControlFlags.Others)
			sizeAdjustment = grpFlowControl.Bottom;
			else if ((VisibleControlFlags & ControlFlags.BaudRate) == ControlFlags.BaudRate)
				sizeAdjustment = cboBaudRate.Bottom;

			// Adding the port combo's top offset gives a bottom margin equal to the top margin.
			// For example, with cboPort.Top 8 and grpFlowControl.Bottom 150 the height is 158.
			sizeAdjustment = sizeAdjustment + cboPort.Top;
			this.Height = sizeAdjustment;
		}
    }

    /// <summary>
    /// A combo entry. ID is bound as the ValueMember and Value as the DisplayMember, and those
    /// bindings name both properties by string.
    /// </summary>
    public class ComboItem
    {
        private string m_strID = "-1";
        private string m_Value = "";

        public ComboItem(string strID, string strValue)
        {
            m_strID = strID;
            m_Value = strValue;
        }

        public string ID
        {
            get { return m_strID; }
        }

        public string Value
        {
            get { return m_Value; }
        }
    }
}
