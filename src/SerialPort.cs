/*
 * Wraps a Win32 serial port handle. Connect opens \\.\COMn for exclusive use, applies the stored
 * SerialPortSettings as a DCB, and sets queue sizes, timeouts and DTR; Disconnect and CleanUp undo
 * this. Read either takes one byte at a time until a terminator, the time limit, the size cap or
 * Abort, or takes what the driver queue holds in a single call, and the string and
 * expected-response readers are built on top of it. Bytes that Read takes in are raised through
 * CommsEvent, whose first handler formats them into the console and this instance's diagnostics
 * form, filtered by the form's checkboxes. Settings can also be carried as a
 * COMn:baud,parity,bits,stop[,flags] string, which SetConnectionString parses and the registry
 * methods save under the current user.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Valmebex.Win32;
using Valmebex.Diagnostics;
using System.Reflection;
using System.Resources;
using Valmebex.Utilities;


namespace Valmebex.SerialComms 
{
	/// <summary>
	/// Sends and receives data over a Win32 serial port.
	/// </summary>
	///

	public partial class SerialPort : System.IDisposable
	{
		#region Constants
		/// <summary>
		/// Default cap on bytes per read, used by the Read, ReadString and GetDefaultMax overloads
		/// that take no length.
		/// </summary>
		public const int SERIAL_PORT_BUFFER_SIZE				= 512;
		/// <summary>
		/// Driver input and output queue sizes, in bytes, requested through SetupComm during
		/// Connect.
		/// </summary>
		public const int IN_QUEUE_SIZE							= 4096;
		public const int OUT_QUEUE_SIZE							= 4096;
		#endregion

		#region Definitions
		/// <summary>
		/// Raised by Read with every byte taken in, including control bytes that the returned array
		/// drops, and tagged Receive or DuplexResponse.
		/// </summary>
		public event CommsEventHandler		CommsEvent;
		/// <summary>
		/// Raised by Connect only after the handle is open and fully configured.
		/// </summary>
		public event CommsEventHandler		ConnectEvent;
		/// <summary>
		/// Raised by Disconnect while the handle is still open, before DTR is cleared and the
		/// handle is closed.
		/// </summary>
		public event CommsEventHandler		DisconnectEvent;
		/// <summary>
		/// Raised by FireCommEvent after every other event, whether or not that event had
		/// subscribers.
		/// </summary>
		private event CommsEventHandler		EventCompleted;
		#endregion

		#region Constructor / Destructor
		/// <summary>
		/// Without an owner form, nothing closes the port or the diagnostics form except Dispose.
		/// </summary>
		public			SerialPort() : this(null)
		{
			;
		}
		/// <summary>
		/// SetUpDefaultTimeouts reads TimeoutPeriod, which the field initializer has already set to
		/// 5, so the write timeout starts at 5000 ms.
		/// </summary>
		public			SerialPort(Form objForm)
		{
			// Initialise COMMTIMEOUTS structure 
			SetUpDefaultTimeouts();
			
			// Assign owner
			if (objForm != null)
			{
				// With an owner form, its Closing event runs CleanUp, which disconnects the port
				// and closes the diagnostics form; the close is not cancelled.
				objForm.Closing					+= new CancelEventHandler(this.OnParentFormClosed);
			}
			
			// Assign event handlers
			ConnectEvent						+= new CommsEventHandler(OnSerialPortConnect);
			// The constructor subscribes these handlers before any caller can, so they run first
			// in each multicast list and the diagnostics log is written before caller handlers see
			// the event.
			DisconnectEvent						+= new CommsEventHandler(OnSerialPortDisconnect);
			CommsEvent							+= new CommsEventHandler(OnSerialPortCommsEvent);
			EventCompleted						+= new CommsEventHandler(OnEventCompleted);

			// Setup diagnostics
			m_objDiagnostics.Load				+= new EventHandler(DiagnosticsForm_Load);
		}
		/// <summary>
		/// Runs on the finaliser thread, so it only closes the port handle and leaves the cursor,
		/// the events and the diagnostics form alone.
		/// </summary>
		~SerialPort()
		{
			// Once this flag is set, OutputDiagnostics writes nothing, so no console or form calls
			// happen on the finaliser thread.
			m_bFinallising						= true;		
			if (IsConnected) Win32API.CloseHandle(m_hCommDev);
		}
		/// <summary>
		/// CleanUp can also run from the owner's Closing. Disconnect checks IsConnected, so repeat
		/// calls skip the closed handle.
		/// </summary>
		public void		Dispose()
		{
			CleanUp();
		}
		#endregion

		#region Diagnostics
		/// <summary>
		/// Each port creates its own diagnostics form when constructed, and CleanUp closes it.
		/// </summary>
		private DiagnosticsForm m_objDiagnostics = new DiagnosticsForm();

		private void	OnParentFormClosed(object sender, CancelEventArgs e)
		{
			CleanUp();
		}
		private void	OnSerialPortConnect(object sender, SerialCommsEventArgs e)
		{
			// The trailing carriage return ends the log line.
			OutputDiagnostics("*** Connected ***\r", CommsEventType.Description);
		}
		private void	OnSerialPortDisconnect(object sender, SerialCommsEventArgs e)
		{
			OutputDiagnostics("*** Disconnected ***\r", CommsEventType.Description);
		}
		/// <summary>
		/// Turns the raw bytes of a Transmit, Receive or DuplexResponse event into readable log
		/// text, but only when OutputConsoleText is set.
		/// </summary>
		private void	OnSerialPortCommsEvent(object sender, SerialCommsEventArgs e)
		{
			// Output to diagnostics
			if (OutputConsoleText)
			{
				string	strLog			= "";
				string	strDescription	= "";

				// In binary mode each byte becomes its hex value plus a note. For the bytes 0x41
				// 0x42 the text is "0x41 ('A'), 0x42 ('B'), ".
				for (int i = 0; i < e.Buffer.Length; i++)
				{
					byte byValue = e.Buffer[i];
					string strHex = "0x" + string.Format("{0:X2}", byValue);
					if (BinaryData)
					{
						strLog += strHex;
						
						// A zero byte and bytes of 128 and above get only their hex value, with no
						// note.
						if (byValue > 0)
						{
							if (byValue < 0x20)
							{
								// Control bytes below 0x20 are shown by their ASCIIControlChar
								// name.
								strLog += string.Format(" ({0})", ((ASCIIControlChar) byValue).ToString());
							}
							else if (byValue < 128)
							{
								strLog += string.Format(" ('{0}')", Convert.ToChar(byValue));
							}
						}
						
						// After an EndOfText or EndOfTransmission byte the log starts a new line;
						// after any other byte it adds a comma separator.
						if ((byValue == EndOfText) || 
							(byValue == EndOfTransmission))
						{
							strLog += "\r\n";
						}
						else
						{
							strLog += ", ";
						}
					}
					else
					{
						// In text mode, control bytes appear as their name in braces and all other
						// bytes as the character itself.
						if (byValue < 0x20)
						{
							strLog = strLog + "{" + ((ASCIIControlChar) byValue).ToString() + "}";
						}
						else
						{
							strLog = strLog + Convert.ToChar(byValue);
						}
						
						if (e.CommsEventType == CommsEventType.Transmit)
						{
							// This buffer carries text over from one Transmit event to the next,
							// so a terminator split across two events still ends the log line. It
							// is emptied each time the terminator is matched.
							m_strSendBuffer = m_strSendBuffer + (char) e.Buffer[i];	
							if ((OutgoingStringTerminator != "") && (m_strSendBuffer.EndsWith(OutgoingStringTerminator)))
							{
								strLog += "\r\n";
								m_strSendBuffer = "";
							}
						}
						else if (e.CommsEventType == CommsEventType.Receive)
						{
							// Same carry-over for received text, matched against
							// IncomingStringTerminator.
							m_strReceivedBuffer = m_strReceivedBuffer + (char) e.Buffer[i];
							if ((IncomingStringTerminator != "") && (m_strReceivedBuffer.EndsWith(IncomingStringTerminator)))
							{
								strLog += "\r\n";
								m_strReceivedBuffer = "";
							}
						}
						else if (e.CommsEventType == CommsEventType.DuplexResponse)
						{
							// Duplex responses are matched against OutgoingStringTerminator, not
							// the incoming one.
							m_strDuplexBuffer = m_strDuplexBuffer + (char) e.Buffer[i];
							if ((OutgoingStringTerminator != "") && (m_strDuplexBuffer.EndsWith(OutgoingStringTerminator)))
							{
								strLog += "\r\n";
								m_strDuplexBuffer = "";
							}
						}
						else
						{
							// For any other event type the text is held only for this call, so the
							// terminator must arrive within the same event.
							strDescription = strDescription + (char) e.Buffer[i];
							if (strDescription.EndsWith(IncomingStringTerminator)) strLog += "\r\n";
						}
					}
				}
				OutputDiagnostics(strLog, e.CommsEventType);
			}
		}
		/// <summary>
		/// Does nothing; it runs after every event that FireCommEvent raises.
		/// </summary>
		private void	OnEventCompleted(object sender, SerialCommsEventArgs e)
		{

		}
		/// <summary>
		/// Colours each checkbox to match the colour its traffic is logged in, so the filter
		/// controls double as a legend.
		/// </summary>
		private void	DiagnosticsForm_Load(object sender, EventArgs e)
		{
			DiagnosticsForm.cbTX.ForeColor		= TXColor;
			DiagnosticsForm.cbRX.ForeColor		= RXColor;
			DiagnosticsForm.cbDescription.ForeColor	= DescColor;
			DiagnosticsForm.cbDuplex.ForeColor	= DuplexColor;
		}
		/// <summary>
		/// Attached to the owner's controls during Connect. It shows the diagnostics form on
		/// Ctrl+Alt+F8 or Ctrl+Alt+F12 and marks the key as handled.
		/// </summary>
		private void	Owner_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Control && e.Alt)
			{
				if ((e.KeyCode == Keys.F8) || (e.KeyCode == Keys.F12))
				{
					DiagnosticsForm.Show();
					DiagnosticsForm.BringToFront();
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// When false, Description entries are dropped before the checkbox filter is checked.
		/// </summary>
		public bool ShowDescriptionsInDiagnostics = true;

		public 	DiagnosticsForm		DiagnosticsForm					{ get  {  return m_objDiagnostics;	} }		
		public 	bool				DiagnosticsVisible				{ get  {  return m_objDiagnostics.Visible;	} }		

		/// <summary>
		/// These colours are static, so they are shared by every port instance in the process.
		/// </summary>
		private static Color		TXColor							= Color.Black;
		private static Color		RXColor							= Color.Red;
		private static Color		DescColor						= Color.Green;
		private static Color		DuplexColor						= Color.Blue;
		
		#endregion

		#region Win32 COMM events & handlers
		/// <summary>
		/// Writes to the console first, then adds the text to the form only if the checkbox for its
		/// event type is ticked. Event types not listed in the switch never reach the form.
		/// </summary>
		public virtual		void	OutputDiagnostics				(string strValue, CommsEventType eCommsEventType)
		{
			if (!m_bFinallising)
			{
				// Supress errors where the debugger is not running
				try
				{
					// Console output errors are ignored, so logging never stops the caller.
					Console.Write(strValue);
				}
				catch
				{
					;
				}

				// Output diagnostics
				if ((ShowDescriptionsInDiagnostics) || (eCommsEventType != CommsEventType.Description))
				{
					Color				desiredColor	= DescColor;
					bool				outputEvent		= false;
					
					// Each type picks both its filter checkbox and its colour; outputEvent stays
					// false for any other type.
					switch (eCommsEventType)
					{
						case CommsEventType.Transmit: 
							outputEvent					= DiagnosticsForm.cbTX.Checked;
							desiredColor				= TXColor;
							break;
						case CommsEventType.Receive: 
							outputEvent					= DiagnosticsForm.cbRX.Checked;
							desiredColor				= RXColor;
							break;
						case CommsEventType.DuplexResponse: 
							outputEvent					= DiagnosticsForm.cbDuplex.Checked;
							desiredColor				= DuplexColor;
							break;
						case CommsEventType.Description: 
							outputEvent					= DiagnosticsForm.cbDescription.Checked;
							desiredColor				= DescColor;
							break;
					}

					if (outputEvent)
					{
						m_objDiagnostics.AddString(strValue, desiredColor);
					}
				}
			}
		}
		/// <summary>
		/// Turns each byte into the char with the same code, with no character-set mapping, then
		/// logs the result as text.
		/// </summary>
		public		void	OutputDiagnostics				(byte[] Buffer, CommsEventType eCommsEventType)
		{
			string		strBuffer			= "";
			
            int			iCount				= 0;
            while (iCount < Buffer.Length)
            {               
                strBuffer					= strBuffer + Convert.ToChar(Buffer[iCount]);
                iCount++;
            }
			
			OutputDiagnostics(strBuffer, eCommsEventType);		
		}
		/// <summary>
		/// IsConnected and the public API helpers all go through this, so an override changes which
		/// handle they use.
		/// </summary>
		protected virtual	IntPtr	GetHandle						()
		{
			return  m_hCommDev;
		}
		#endregion

		#region Connection & settings
		/// <summary>
		/// Attempt connection on the COM port, user defined with the properties:
		/// BaudRate, Parity, DataBits, StopBits & FlowControl
		/// </summary>
		public virtual	bool		Connect							()
		{
			// Uses no owner, so no hot key is attached, and keeps the current settings and port.
			return Connect(null);
		}
		public virtual	bool		Connect							(IWin32Window owner)
		{
			// Passing null selects the overload that takes settings, so the port comes from the
			// current settings.
			return Connect(owner, null);
		}
		public virtual	bool		Connect							(IWin32Window owner, int iPortNo)
		{
			return Connect(owner, iPortNo, null);
		}
		public virtual	bool		Connect							(IWin32Window owner, SerialPortSettings objSerialPortSettings)
		{
			// Takes the port from the given settings, or from the current ones when null is
			// passed.
			return Connect(owner, (objSerialPortSettings != null)?objSerialPortSettings.Port:m_objSerialPortSettings.Port, objSerialPortSettings);

		}
		/// <summary>
		/// Returns true at once, ignoring the arguments, if already connected. Otherwise the
		/// settings are replaced first, then the port is opened and set up step by step, and any
		/// failure closes it again.
		/// </summary>
		public virtual	bool		Connect							(IWin32Window owner, int iPortNo, SerialPortSettings objSerialPortSettings)
		{
			bool		bConnected		= IsConnected;

			if (!bConnected)
			{
				// Shows the wait cursor while opening, and restores the previous cursor in
				// finally.
				Cursor	curCursor			= Cursor.Current;
				Cursor.Current				= Cursors.WaitCursor;
			
				// Stores a clone rather than the caller's object.
				if (objSerialPortSettings != null) m_objSerialPortSettings = objSerialPortSettings.Clone();
				// The port number is overwritten even when settings were passed; Convert.ToByte
				// only accepts values from 0 to 255.
				m_objSerialPortSettings.Port			= Convert.ToByte(iPortNo);

				try
				{
					// Store reference to owner so that we can capture diagnostics events
					m_owner					= owner;

					// Prepend \\.\ to the port name so that COM10 and above can be opened
					string		sPortReference	= @"\\.\COM" + m_objSerialPortSettings.Port.ToString();
					
					// ShareMode.None opens the port exclusively, so this fails while any other
					// handle holds it.
					m_hCommDev					= Win32API.CreateFile(sPortReference, 
																		GenericRights.Read | GenericRights.Write, 
																		ShareMode.None, 
																		CreationDisposition.OpenExisting, 
																		FileAttributes.FILE_ATTRIBUTE_NORMAL, 
																		IntPtr.Zero);
					// Once a valid handle is stored, IsConnected is true, so SetUpConnection
					// writes the DCB to the device instead of only storing settings.
					if (Win32API.IsValidHandle(m_hCommDev))
					{
						// Only the DCB write and SetCommTimeouts decide success; the results of
						// SetCommMask, SetupComm, PurgeComm and the DTR call are not checked.
						if (SetUpConnection())
						{	
							// Alert driver to events that we are interested in
							// (Receive character , send queue good to send again )
							SerialAPI.SetCommMask(m_hCommDev, 
									Events.CharReceived | Events.TXQueueEmpty ); 
							
							// Buffer size setup with 4k buffers .
							SerialAPI.SetupComm(m_hCommDev, IN_QUEUE_SIZE, OUT_QUEUE_SIZE );
							
							// Purge any leftover data from the port
							SerialAPI.PurgeComm(m_hCommDev, PurgeFunctionFlags.TXAbort |
													PurgeFunctionFlags.RXAbort | 
													PurgeFunctionFlags.TXClear |
													PurgeFunctionFlags.RXClear);
							
							// Connect to communications resource 
							if (SerialAPI.SetCommTimeouts(m_hCommDev, ref CommTimeOuts))
							{
								// Toggle data-terminal-ready flag
								// Seems to wake up most modems when they are open            
								SerialAPI.EscapeCommFunction(m_hCommDev, EscapeFunctions.SetDTR);
			
								// Show the diagnostics window when CTRL+ALT+F8 or CTRL+ALT+F12 is pressed
								if (m_owner != null) FormUtilities.RecursiveEventAssign(m_owner as Control, "KeyDown", new KeyEventHandler(Owner_KeyDown));
								// Reached only when both checked steps succeeded.
								bConnected	= true;
							}
						}
						// Fired inside the try, so the Connected diagnostics line is written
						// before Connect returns.
						if (bConnected) FireCommEvent(ConnectEvent, new SerialCommsEventArgs(this));
					}
					else	
					{
						// Zeroed before the throw, so the Disconnect in finally sees no connection
						// and does not try to close an invalid handle.
						m_hCommDev					= IntPtr.Zero;
						
						// The message is looked up by this exact key in the SerialComms.Language
						// resources.
						throw new SerialCommsException(resourceManager.GetString("srConnectionfailed."));
					}
				}
				catch (Exception e)
				{
					// Ensures the finally block disconnects before the exception leaves.
					bConnected					= false;
					throw e;
				}
				finally 
				{
					// Runs on success, failure and exception alike.
					Cursor.Current					= curCursor;

					// Any failure after the handle was opened ends here: Disconnect raises
					// DisconnectEvent, purges and closes the handle.
					if (!bConnected)
					{
						Disconnect();
					}
				}
			}
			
			return bConnected;
		}
		/// <summary>
		/// Does nothing while not connected. It masks events, tells handlers, drops DTR, purges
		/// both queues, closes the handle and zeroes it; IsConnected is false afterwards, so repeat
		/// calls do nothing.
		/// </summary>
		public virtual	void		Disconnect						()
		{
			if (IsConnected)
			{
				Cursor	curCursor		= Cursor.Current;
				Cursor.Current			= Cursors.WaitCursor;
				try
				{
					// Inform driver that we are no longer interested in any comm events
					SerialAPI.SetCommMask(m_hCommDev, 0 ); 

					// Comm events are masked first, so handlers run with the port still open but
					// quiet.
					FireCommEvent(DisconnectEvent, new SerialCommsEventArgs(this));		

					// Clear data-terminal-ready flag
					SerialAPI.EscapeCommFunction(m_hCommDev, EscapeFunctions.ClearDTR);

					// Purge any outstanding requests on serial port
					SerialAPI.PurgeComm(m_hCommDev, PurgeFunctionFlags.TXAbort |
											PurgeFunctionFlags.RXAbort | 
											PurgeFunctionFlags.TXClear |
											PurgeFunctionFlags.RXClear);

					// The handle is closed before being zeroed below, so it is not left open.
					Win32API.CloseHandle(m_hCommDev);           // Close Serial Port
				}
				finally
				{
					Cursor.Current			= curCursor;
				}
			}
			// Also runs when already disconnected, leaving the handle at zero either way.
			m_hCommDev						= IntPtr.Zero;
		}
		// Flush port, which a client may require during a command flow
		public		bool		FlushPort						()
		{
			// Returns false when not connected; otherwise returns the PurgeComm result.
			bool bSuccess = false;
			if(IsConnected)
			{
				bSuccess = SerialAPI.PurgeComm(this.GetHandle(), PurgeFunctionFlags.TXAbort |
					PurgeFunctionFlags.RXAbort | 
					PurgeFunctionFlags.TXClear |
					PurgeFunctionFlags.RXClear);
				int i = 0;
				// Clears any pending error state on the device; the error flags it reads are not
				// used.
				SerialAPI.ClearCommError(this.GetHandle(), ref i);
			}		
			return bSuccess;
		}

		/// <summary>Abort any blocking operation - implemented by Read method only</summary>
		public			void		Abort							()
		{
			// The Read that reports the cancel with SCUserCancelException clears the flag, so
			// only the read under way, or else the next one, is cancelled.
			m_bCancelFlag			= true;
		}
		/// <summary>
		/// Any failure of the API call becomes a SerialCommsException; on success the raw status
		/// word is cast straight to ModemStatusFlags.
		/// </summary>
		public			ModemStatusFlags GetCommModemStatus			()
		{
			ModemStatusFlags enuFlags = 0;
			uint uiStatus;
			if  (SerialAPI.GetCommModemStatus(this.GetHandle(), out uiStatus))
			{
				enuFlags = (ModemStatusFlags) uiStatus;
			}
			else
			{
				throw new SerialCommsException("GetCommModemStatus failed");
			}
				
			return enuFlags;
		}
		public			bool		EscapeCommFunction				(EscapeFunctions a_enuEscapeFunctions)
		{
			return SerialAPI.EscapeCommFunction(this.GetHandle(), a_enuEscapeFunctions);
		}
		/// <summary>
		/// Applies the public CommTimeOuts field, so change that struct first and then call this;
		/// Connect applies the same field.
		/// </summary>
		public			bool		SetCommTimeouts					()
		{
			return SerialAPI.SetCommTimeouts(this.GetHandle(), ref CommTimeOuts);
		}
		/// <summary>
		/// The setter stores the given object itself, not a clone, applies it at once when
		/// connected and discards the success flag; null keeps the current settings.
		/// </summary>
		public			SerialPortSettings	Settings				{ get { return m_objSerialPortSettings; } set { SetUpConnection(value); } }
		public			bool		ReadUntilTermination			{ get { return m_ReadUntilTermination; } set { m_ReadUntilTermination = value; } }
		public			string		TerminationChars				{ get { return m_TerminationChars; } set { m_TerminationChars = value; } }
		/// <summary>
		/// Connected means only that the handle returned by GetHandle is non-zero.
		/// </summary>
		public			bool		IsConnected						{ get { return GetHandle() != IntPtr.Zero; } }
		public			bool		Cancelled						{ get { return m_bCancelFlag; } }
		public			int			TimeoutPeriod					{ get { return m_iTimeoutPeriod; } set { m_iTimeoutPeriod = value; } }
		public			int			RegistryKey						= 0;
		public static	int			GetDefaultMax					()
		{
			return SERIAL_PORT_BUFFER_SIZE;
		}
		#endregion

		#region Timeouts
		/// <summary>
		/// Runs only from the constructor, so changing TimeoutPeriod later affects the read timers
		/// but not CommTimeOuts.
		/// </summary>
		private			void		SetUpDefaultTimeouts							()
		{
			CommTimeOuts.ReadIntervalTimeout			= 0xFFFFFFFF;	// 0xFFFFFFFF used as per Microsoft recommendation
			// A read deadline of 3 ms per requested byte, with no fixed part; a one-byte ReadFile
			// gets 3 ms.
			CommTimeOuts.ReadTotalTimeoutMultiplier		=	3;
			CommTimeOuts.ReadTotalTimeoutConstant		=  0;
			CommTimeOuts.WriteTotalTimeoutMultiplier	=	0;
			// TimeoutPeriod is in seconds; the default of 5 gives a 5000 ms write deadline with no
			// per-byte part.
			CommTimeOuts.WriteTotalTimeoutConstant		= Convert.ToUInt32(TimeoutPeriod) * 1000;
		}
		#endregion

		#region Connection
		/// <summary>
		/// With no argument it keeps the stored settings and, when connected, writes them to the
		/// device; Connect uses it this way.
		/// </summary>
		public			bool		SetUpConnection					()
		{
			return SetUpConnection(null);
		}
		/// <summary>
		/// Keeps the current port and builds new settings from the other values.
		/// </summary>
		public			bool		SetUpConnection					(BaudRate eBaudRate, Parity eParity, byte bDataBits, StopBits eStopBits, FlowControl eFlowControl)
		{
			return SetUpConnection(new SerialPortSettings(this.m_objSerialPortSettings.Port, eBaudRate, eParity, bDataBits, eStopBits, eFlowControl));
		}		
		/// <summary>
		/// Stores the given settings by reference. When not connected it returns true and leaves
		/// the device alone; otherwise it reads the driver's DCB, overwrites the line and flow
		/// fields and writes it back.
		/// </summary>
		public			bool		SetUpConnection					(SerialPortSettings a_objSerialPortSettings)
		{
			bool					bSuccess		= false;
			
			// Get current settings
			if (a_objSerialPortSettings != null) m_objSerialPortSettings	= a_objSerialPortSettings;	
	
			// Fields not set below keep the values that GetCommState read.
			if (IsConnected)
			{
				// Struct for state of Comm device
				DCB		dcbDevice;               

				// Zero out dcb 
				dcbDevice						= new DCB();
				// DCBlength must hold the structure's size before the struct is passed to the API.
				dcbDevice.DCBlength				= Marshal.SizeOf(dcbDevice);

				// Grab current settings to modify device state
				SerialAPI.GetCommState(m_hCommDev, ref dcbDevice);

				// Setup config struct (aka DCB)
				dcbDevice.BaudRate				= (int) m_objSerialPortSettings.BaudRate;
				// Parity and StopBits are cast straight to their enum values, so those values must
				// match the DCB encoding.
				dcbDevice.Parity				= (byte) m_objSerialPortSettings.Parity;
				dcbDevice.ByteSize				= m_objSerialPortSettings.DataBits;
				dcbDevice.StopBits				= (byte) m_objSerialPortSettings.StopBits;
				// Errors do not stop I/O and no bytes are replaced or dropped; the read paths find
				// errors through ClearCommError instead.
				dcbDevice.BinaryMode			= true;
				dcbDevice.ParityCheckingEnabled	= true;
				dcbDevice.UseErrorChar			= false;
				dcbDevice.DiscardNullBytes		= false;
				dcbDevice.AbortOnError			= false;


				#region Flow control char
				// Each FlowControl flag sets both ends of its handshake: with RTSCTS, CTS is
				// checked on output and RTS does hardware handshaking; without it, RTS is simply
				// held on.
				dcbDevice.OutCTSFlowCheckingEnabled		= (m_objSerialPortSettings.FlowControl & FlowControl.RTSCTS) != 0;
				dcbDevice.RTSControl					= (dcbDevice.OutCTSFlowCheckingEnabled)?RTSFlowControl.RTSHardwareFlowControl:RTSFlowControl.Enable;
				dcbDevice.OutDSRFlowCheckingEnabled		= (m_objSerialPortSettings.FlowControl & FlowControl.DTRDSR) != 0;
				// The same pairing for DTRDSR: DSR is checked on output and DTR handshakes;
				// without it, DTR is held on.
				dcbDevice.DTRControl					= (dcbDevice.OutDSRFlowCheckingEnabled)?DTRFlowControl.HandshakeFlowControl:DTRFlowControl.Enable;
				dcbDevice.DSRSensitivity				= false;
				// XONXOFF turns on software flow in both directions, using DC1 and DC3 as the Xon
				// and Xoff bytes.
				dcbDevice.InXonXoffCheckingEnabled		= (m_objSerialPortSettings.FlowControl & FlowControl.XONXOFF) != 0;		
				dcbDevice.OutXonXoffCheckingEnabled		= dcbDevice.InXonXoffCheckingEnabled;
				dcbDevice.TXContinueOnXoff				= false;
				dcbDevice.XonChar						= (byte) ASCIIControlChar.DC1;
				dcbDevice.XoffChar						= (byte) ASCIIControlChar.DC3;
				// Both limits are 100 bytes, measured against the 4096-byte input queue set in
				// Connect.
				dcbDevice.XonLim						= 100;
				dcbDevice.XoffLim						= dcbDevice.XonLim;
				#endregion
				
			

				// Set current state of device
				bSuccess					= SerialAPI.SetCommState(m_hCommDev, ref dcbDevice);
			}
			else
			{
				// Not connected counts as success; the settings are written to the device by the
				// next Connect.
				bSuccess					= true;
			}
			
			return bSuccess;
		}
		/// <summary>
		/// Uses the current settings; the static overload describes the format.
		/// </summary>
		public			string		GetConnectionString			()
		{
			return GetConnectionString(m_objSerialPortSettings);
		}
		/// <summary>
		/// Format is COM{port}:{baud},{parity},{bits},{stop}[,flags]. Baud is the rate's number,
		/// as SetConnectionString reads it. A parity or stop value outside the switches leaves that
		/// field empty.
		/// </summary>
		public static	string		GetConnectionString			(SerialPortSettings objSerialPortSettings)
		{
			string					strConnectionString		= "";
			if (objSerialPortSettings != null)
			{
				string	strParity		= "";
				switch (objSerialPortSettings.Parity)
				{
					case Parity.None		: strParity		= "n"; break;
					case Parity.Even		: strParity		= "e"; break;
					case Parity.Odd			: strParity		= "o"; break;
					case Parity.Mark		: strParity		= "m"; break;
					case Parity.Space		: strParity		= "s"; break;
				}

				string	strStopBits		= "";
				switch (objSerialPortSettings.StopBits)
				{
					case StopBits.OneStopBit	: strStopBits		= "1"; break;
					case StopBits.OnePt5StopBits: strStopBits		= "1.5"; break;
					case StopBits.TwoStopBits	: strStopBits		= "2"; break;
				}

				string	strFlowControl	= "";
				// The comma is added only when some flag is set. Letters follow in d, r, x order,
				// so DTRDSR with XONXOFF gives ",dx".
				if (objSerialPortSettings.FlowControl != FlowControl.None) strFlowControl	+= ",";
					
				if ((objSerialPortSettings.FlowControl & FlowControl.DTRDSR) == FlowControl.DTRDSR)
					strFlowControl		+= "d";
				
				if ((objSerialPortSettings.FlowControl & FlowControl.RTSCTS) == FlowControl.RTSCTS)
					strFlowControl		+= "r";
				
				if ((objSerialPortSettings.FlowControl & FlowControl.XONXOFF) == FlowControl.XONXOFF)
					strFlowControl		+= "x";

				// Port 3, even parity, 7 data bits, two stop bits and DTRDSR|XONXOFF give "COM3:"
				// + baud + ",e,7,2,dx".
				strConnectionString			= string.Format("COM{0}:{1},{2},{3},{4}{5}", objSerialPortSettings.Port.ToString(),
					Convert.ToInt32(objSerialPortSettings.BaudRate).ToString(), 
					strParity, 
					objSerialPortSettings.DataBits.ToString(),
					strStopBits,
					strFlowControl);
			}
			else
			{
				throw new SerialCommsException("Null object supplied to GetConnectionString");
			}

			return strConnectionString;
		}
		/// <summary>
		/// When connected it reconnects on a new port, keeping the same owner, or reconfigures in
		/// place on the same port. When not connected it stores a clone of the parsed settings for
		/// the next Connect.
		/// </summary>
		public			void		SetConnectionString			(string strConnectionDescription)
		{
			// Parsing starts from fresh settings, so a parity letter or stop value the parser does
			// not recognise leaves the SerialPortSettings default, not the current value.
			SerialPortSettings		objSerialPortSettings	= new SerialPortSettings();
			SetConnectionString(strConnectionDescription, ref objSerialPortSettings);
	
			if (IsConnected)
			{
				if (objSerialPortSettings.Port != m_objSerialPortSettings.Port)
				{
					Disconnect();
					Connect(m_owner, objSerialPortSettings);
				}
				else
				{
					// This stores the parsed object itself rather than a clone.
					SetUpConnection(objSerialPortSettings);	
				}
			}
			else
			{
				// Copy over existing settings ready for a connect
				m_objSerialPortSettings		= objSerialPortSettings.Clone();
			}
		}
		/// <summary>
		/// Every error in parsing, such as a null string, missing fields or non-numeric text, comes
		/// out as a SerialCommsException that wraps the original.
		/// </summary>
		public static	void		SetConnectionString			(string strConnectionDescription, ref SerialPortSettings objSerialPortSettings)
		{
			try
			{
				// For "COM3:9600,e,7,2,dx" the first split gives "COM3". Substring(3) skips the
				// first three characters whatever they are and leaves "3".
				string[]			strTokens		= strConnectionDescription.Split(':');
				
				objSerialPortSettings.Port		= Convert.ToByte(strTokens[0].Substring(3));
			
				// The comma split gives "COM3:9600", "e", "7", "2" and "dx"; the baud is the text
				// after the colon in the first field, cast to BaudRate.
				strTokens		= strConnectionDescription.Split(',');
				
				// Baud rate
				objSerialPortSettings.BaudRate	= (BaudRate) Convert.ToInt32(strTokens[0].Substring(strTokens[0].IndexOf(':') + 1));
				
				// Parity
				switch (strTokens[1].ToLower())
				{
					// An unrecognised parity letter leaves Parity unchanged.
					case "n"	: objSerialPortSettings.Parity		= Parity.None; break;
					case "e"	: objSerialPortSettings.Parity		= Parity.Even; break;
					case "o"	: objSerialPortSettings.Parity		= Parity.Odd; break;
					case "m"	: objSerialPortSettings.Parity		= Parity.Mark; break;
					case "s"	: objSerialPortSettings.Parity		= Parity.Space; break;
				}

				// Word length
				objSerialPortSettings.DataBits		= Convert.ToByte(strTokens[2]);

				// Stop bits
				switch (strTokens[3])
				{
					// Stop bits must match "1", "1.5" or "2" exactly; any other text leaves
					// StopBits unchanged.
					case "1"	: objSerialPortSettings.StopBits	= StopBits.OneStopBit; break;
					case "1.5"	: objSerialPortSettings.StopBits	= StopBits.OnePt5StopBits; break;
					case "2"	: objSerialPortSettings.StopBits	= StopBits.TwoStopBits; break;
				}

				// Flow control
				if (strTokens.Length > 4)
				{
					// Letters are looked for anywhere in the fifth field and are ORed into
					// FlowControl, so flags already set are kept; fields after the fifth are
					// ignored.
					if (strTokens[4].ToLower().IndexOf("d") >= 0)
						objSerialPortSettings.FlowControl	|= FlowControl.DTRDSR;
					
					if (strTokens[4].ToLower().IndexOf("r") >= 0)
						objSerialPortSettings.FlowControl	|= FlowControl.RTSCTS;

					if (strTokens[4].ToLower().IndexOf("x") >= 0)
						objSerialPortSettings.FlowControl	|= FlowControl.XONXOFF;
				}
			}
			catch (Exception e)
			{
				throw new SerialCommsException("Invalid connection string", e);
			}
			
		}


		/// <summary>
		/// Public so callers can edit it and apply it with SetCommTimeouts; it is passed to the API
		/// by reference.
		/// </summary>
		public		COMMTIMEOUTS	CommTimeOuts;
		#endregion

		#region Buffer & char set conversion functions
		// Lookup table mapping GSM character codes to their ASCII equivalents.
		// Included as some platforms would not convert these characters correctly.
		public static	CharMap[] GSMCharSetLookupTable		= new CharMap[]	{new CharMap(0x0, 0x40),
                                                                                new CharMap(0x1, 0xA3),
                                                                                new CharMap(0x2, 0x24),
                                                                                new CharMap(0x3, 0xA5),
                                                                                new CharMap(0x4, 0xE8),
                                                                                new CharMap(0x5, 0xE9),
                                                                                new CharMap(0x6, 0xF9),
                                                                                new CharMap(0x7, 0xEC),
                                                                                new CharMap(0x8, 0xF2),
                                                                                new CharMap(0x9, 0xC7),
                                                                                new CharMap(0xB, 0xD8),
                                                                                new CharMap(0xC, 0xF8),
                                                                                new CharMap(0xE, 0xC5),
                                                                                new CharMap(0xF, 0xE5),
                                                                                new CharMap(0x11, 0x5F),
                                                                                new CharMap(0x1C, 0xC6),
                                                                                new CharMap(0x1D, 0xE6),
                                                                                new CharMap(0x1E, 0xDF),
                                                                                new CharMap(0x1F, 0xC9),
                                                                                new CharMap(0x40, 0xA1),
                                                                                new CharMap(0x5B, 0xC4),
                                                                                new CharMap(0x5C, 0xD6),
                                                                                new CharMap(0x5D, 0xD1),
                                                                                new CharMap(0x5E, 0xDC),
                                                                                new CharMap(0x5F, 0xA7),
                                                                                new CharMap(0x60, 0xBF),
                                                                                new CharMap(0x7B, 0xE4),
                                                                                new CharMap(0x7C, 0xF6),
                                                                                new CharMap(0x7D, 0xF1),
                                                                                new CharMap(0x7E, 0xFC),
                                                                                new CharMap(0x7F, 0xE0)};

		/// <summary>
		/// Converts the array in place, one byte at a time.
		/// </summary>
		public static	void			ConvertToASCIICharSet		(byte[] arValue, CharMap[] arCharSetLookupTable)
		{
			for (int i = 0; i < arValue.Length; i++)
			{
				arValue[i]					= ConvertToASCIICharSet(arValue[i], arCharSetLookupTable);
			}
		}
		/// <summary>
		/// Returns the first entry's ASCIIValue whose MappedValue equals the byte, searching in
		/// table order; unmatched bytes, or any byte when the table is null, come back unchanged.
		/// </summary>
		public static	byte			ConvertToASCIICharSet		(byte bValue, CharMap[] arCharSetLookupTable)
		{
			byte				bConvertedValue		= bValue;	// Default xfr

			if (arCharSetLookupTable != null)
			{
				foreach (CharMap charMap in arCharSetLookupTable)
				{
					if (charMap.MappedValue == bValue)
					{
						bConvertedValue		= charMap.ASCIIValue;
						break;
					}
				}
			}
			return bConvertedValue;
		}
		/// <summary>
		/// Converts in place in the opposite direction from ConvertToASCIICharSet.
		/// </summary>
		public static	void			ConvertFromASCIICharSet		(byte[] arValue, CharMap[] arCharSetLookupTable)
		{
			for (int i = 0; i < arValue.Length; i++)
			{
				arValue[i]					= ConvertFromASCIICharSet(arValue[i], arCharSetLookupTable);
			}
		}
		/// <summary>
		/// Returns the first entry's MappedValue whose ASCIIValue equals the byte; unmatched bytes
		/// come back unchanged.
		/// </summary>
		public static	byte			ConvertFromASCIICharSet		(byte bValue, CharMap[] arCharSetLookupTable)
		{
			byte				bConvertedValue		= bValue;	// Default xfr

			if (arCharSetLookupTable != null)
			{
				foreach (CharMap charMap in arCharSetLookupTable)
				{
					if (charMap.ASCIIValue == bValue)
					{
						bConvertedValue		= charMap.MappedValue;
						break;
					}
				}
			}
			return bConvertedValue;
		}
		/// <summary>
		/// False if either array is shorter than iLength; otherwise true only if the first iLength
		/// bytes match. A length of 0 gives true.
		/// </summary>
		private static	bool			ArrayCompare				(byte[] arBuffer1, byte[] arBuffer2, int iLength)
		{
			bool	bSuccess		= ((arBuffer1.Length >= iLength) && (arBuffer2.Length >= iLength));
			
			// Compare buffers
			if (bSuccess)
			{
				for (int i = 0; i < iLength; i++)
				{
					if ((i >= arBuffer1.Length) || (i >= arBuffer2.Length)) break;

					if (arBuffer1[i] != arBuffer2[i])
					{
						bSuccess	= false;
						break;
					}
				}
			}

			return bSuccess;
		}
		/// <summary>
		/// Index of the first byte equal to the value, or -1 when not found or the array is null.
		/// </summary>
		private static	int				ArrayIndexOf				(byte[] arBuffer1, byte bValue)
		{
			int					iIndexOf		= -1;

			if (arBuffer1 != null)
			{
				for (int i = 0; i < arBuffer1.Length; i++)
				{
					if (arBuffer1[i] == bValue)
					{
						iIndexOf				= i;
						break;
					}
				}
			}

			return iIndexOf;
		}
		/// <summary>
		/// Tries the characters in the order given and returns the first hit for the first
		/// character that occurs, which need not be the lowest index. For bytes 'A','\r','\n' and
		/// values {'\n','\r'} it returns 2, not 1.
		/// </summary>
		private static	int				ArrayIndexOfAny				(byte[] arBuffer1, char[] bValues)
		{
			int					iArrayIndexOf		= -1;

			if (bValues != null)
			{
				foreach (char ch in bValues)
				{
					// Each char is cast to byte, so only its low 8 bits are compared.
					iArrayIndexOf					= ArrayIndexOf(arBuffer1, (byte) ch);
					if (iArrayIndexOf >= 0)
					{
						break;
					}
				}
			}

			return iArrayIndexOf;
		}
		#endregion

		#region Event handling and error
		/// <summary>
		/// Handlers run on the calling thread, synchronously.
		/// </summary>
		private			void		FireCommEvent					(CommsEventHandler a_delegate, SerialCommsEventArgs objSerialCommsEventArgs)
		{
			// Call delegate - does not work when in modal loop
			if (a_delegate != null)
			{
				a_delegate(this, objSerialCommsEventArgs);
			}
			// Raised even when a_delegate had no subscribers.
			if (EventCompleted != null)
			{
				EventCompleted(this, objSerialCommsEventArgs);
			}
		}
		public 			override	string		ToString			()
		{
			return string.Format("(Port: {0}, Rate: {1}, Bits: {2}, Parity : {3}, Stop: {4}, Flow: {5})", 
				m_objSerialPortSettings.Port.ToString(), 
				m_objSerialPortSettings.BaudRate.ToString(), 
				m_objSerialPortSettings.DataBits.ToString(), 
				m_objSerialPortSettings.Parity.ToString(), 
				m_objSerialPortSettings.StopBits.ToString(), 
				m_objSerialPortSettings.FlowControl.ToString());
		}
		/// <summary>
		/// Casts the raw flags from ClearCommError and passes them to the ErrorFlags overload.
		/// </summary>
		public			bool		HandleCommError					(int iError)
		{
			return HandleCommError((ErrorFlags) iError);
		}
		/// <summary>
		/// A value not above zero returns false. Any other value throws: Break and Overrun throw
		/// their own exception types, and every other case throws a SerialCommsException, so the
		/// method never returns true.
		/// </summary>
		public			bool		HandleCommError					(ErrorFlags eError)
		{
			bool	bSuccess		= false;

			if (eError > 0)
			{		
				string				strError		= "";

				// Only the first matching flag, in this order, is reported when several are set.
				if ((eError & ErrorFlags.Break) == ErrorFlags.Break)
				{
					throw new SCHardwareBreakException();
				}
				else if ((eError & ErrorFlags.LPTDeviceNotSelected) == ErrorFlags.LPTDeviceNotSelected)
				{
					strError	= "A parallel device is not selected.";
				}
				else if ((eError & ErrorFlags.RXFraming) == ErrorFlags.RXFraming)
				{
					strError	= "The hardware detected a framing error.";
				}
				else if ((eError & ErrorFlags.LPTIOError) == ErrorFlags.LPTIOError)
				{
					strError	= "An I/O error occurred during communications with the device.";
				}
				else if ((eError & ErrorFlags.ModeUnsupported) == ErrorFlags.ModeUnsupported)
				{
					strError	= "The requested mode is not supported, or the hFile parameter is invalid. If this value is specified, it is the only valid error.";
				}
				else if ((eError & ErrorFlags.LPTOutOfPaper) == ErrorFlags.LPTOutOfPaper)
				{
					strError	= "A parallel device signaled that it is out of paper.";
				}
				else if ((eError & ErrorFlags.Overrun) == ErrorFlags.Overrun)
				{
					throw new SCCharacterBufferOverrunBreakException();
				}
				else if ((eError & ErrorFlags.LPTTimeout) == ErrorFlags.LPTTimeout)		
				{
					strError	= "A time-out occurred on a parallel device.";
				}
				else if ((eError & ErrorFlags.RXOverrun) == ErrorFlags.RXOverrun)
				{
					strError	= "An input buffer overflow has occurred. There is either no room in the input buffer, or a character was received after the end-of-file (EOF) character.";
				}
				else if ((eError & ErrorFlags.RXParity) == ErrorFlags.RXParity)
				{
					strError	= "The hardware detected a parity error.";
				}
				else if ((eError & ErrorFlags.TXQueueFull) == ErrorFlags.TXQueueFull)
				{
					strError	= "The application tried to transmit a character, but the output buffer was full.";
				}
				else
				{
					// Flags not listed above are still reported, by their enum text.
					strError	= string.Format("Serial Communication Error {0}", eError.ToString());
				}

				// Every branch that reaches here has set a message, so this always throws.
				if (strError != "")
				{
					bSuccess	= true;
					throw new SerialCommsException(strError);
				}
			}
		
			return bSuccess;
		}
		/// <summary>
		/// Reached from Dispose and from the owner form's Closing; Disconnect's own check makes a
		/// second call harmless.
		/// </summary>
		private			void		CleanUp							()
		{
			Disconnect();
			m_objDiagnostics.Close();
		}
		#endregion

		#region Variables
		/// <summary>
		/// Zero means not connected; Connect sets it and Disconnect resets it.
		/// </summary>
		private			IntPtr				m_hCommDev					= IntPtr.Zero;		
		/// <summary>
		/// Seconds; read timers and the write timeout use it times 1000.
		/// </summary>
		private			int					m_iTimeoutPeriod			= 5;				// seconds
		/// <summary>
		/// Set by Abort and polled by the read loops; Read clears it when it throws
		/// SCUserCancelException.
		/// </summary>
		private			bool				m_bCancelFlag;										// Flag set to true to abort a blocking read operation
		private			bool				m_bFinallising;										// Flag to identify that the SerialPort object is being cleaned-up (finalised)
		protected		SerialPortSettings	m_objSerialPortSettings		= new SerialPortSettings();
		/// <summary>
		/// When true, bytes taken in by Read are raised as DuplexResponse instead of Receive.
		/// </summary>
		private			bool				m_bReadingBackDuplexResponse;
		/// <summary>
		/// When true, Read waits for TerminationChars even when the caller passes no terminators.
		/// </summary>
		private			bool				m_ReadUntilTermination;
		protected		IWin32Window		m_owner;

        // autoresponse tracking stuff
        private string m_strReceivedBuffer = "";
		/// <summary>
		/// Log line buffers used by OnSerialPortCommsEvent in text mode, one per direction.
		/// </summary>
		private string m_strSendBuffer = "";
		private string m_strDuplexBuffer = "";

		//escape char and termination char constants
		public char StartOfHeading					= (char) ASCIIControlChar.SOH; //CTRL A
		
		/// <summary>
		/// In binary-mode logs, these two bytes end a line.
		/// </summary>
		public char EndOfTransmission				= (char) ASCIIControlChar.EOT; //CTRL D
		public char StartOfText						= (char) ASCIIControlChar.STX; //CTRL B
		public char EndOfText						= (char) ASCIIControlChar.ETX; //CTRL C
		
		/// <summary>
		/// Terminator that ends Transmit and DuplexResponse log lines; SendChar blanks it for the
		/// length of its send.
		/// </summary>
		public string OutgoingStringTerminator		= "";
		/// <summary>
		/// A single carriage return; ReadString reads up to it, and received log lines end on it.
		/// </summary>
		public string IncomingStringTerminator		= string.Format("{0}", '\r');

		public string RegistryPath					= "";

		/// <summary>
		/// When false, reads drop control bytes below 0x20 from the returned data, and logs are
		/// written as text instead of hex.
		/// </summary>
		public bool BinaryData						= false;
		public bool DeviceHasDuplexResponse			= false;
		public int SendDelay						= 0;
		public int ReceiveDelay						= 0;

		/// <summary>
		/// When set, every byte read is mapped through this table before it is stored or counted.
		/// </summary>
		public	CharMap[]					CharSetLookupTable		= null;

		// Output serial traffic to the diagnostics
		public			bool				OutputConsoleText					= false;
		// Use overlapped IO for reads
		public			bool				UseOverlappedIO						= false;

		private readonly	char []		ASCII_CRLF			   =   new char[] {'\r', '\n'};		// Terminators that we accept
		
		/// <summary>
		/// Default terminator used when ReadUntilTermination is set and Read is given none.
		/// </summary>
		private			string				m_TerminationChars		= "\r";

		/// <summary>
		/// Resources are looked up by the name SerialComms.Language in this assembly.
		/// </summary>
		private			ResourceManager		resourceManager			= new ResourceManager("SerialComms.Language", Assembly.GetExecutingAssembly());
		#endregion

		#region Reads & Writes
		/// <summary>
		/// Convert.ToByte throws for chars above 255.
		/// </summary>
		public			bool		SendChar					(char ch)
		{
			return SendChar(Convert.ToByte(ch));
		}
		/// <summary>
		/// OutgoingStringTerminator is blanked while Send runs and restored in finally, even if
		/// Send throws.
		/// </summary>
		public			bool		SendChar					(byte b)
		{			
			byte[] 	arBuffer		= new byte[]{b};
			string	strTerminator	= OutgoingStringTerminator;
			bool	bSuccess		= false;

			try
			{
				// The saved value is put back in the finally block below.
				OutgoingStringTerminator				= "";
				bSuccess								= Send(arBuffer);
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				OutgoingStringTerminator				= strTerminator;
			}
			
			return bSuccess;
		}
		/// <summary>
		/// Each char becomes one byte; Convert.ToByte throws an OverflowException for chars above
		/// 255.
		/// </summary>
		public			bool		SendString					(string strBuffer)
		{
			byte[]	arBuffer		= new byte[strBuffer.Length];

			for (int i = 0; i < arBuffer.Length; i++)
			{ 
				arBuffer[i]				= Convert.ToByte(strBuffer[i]);
			}

			return Send(arBuffer);
		}
		/// <summary>
		/// In binary mode every byte counts as legal; in text mode only bytes from 0x20 up do.
		/// </summary>
		private			bool		IsLegalChar					(byte bValue)
		{
			// in non-binary mode illegal chars are control characters
			return (BinaryData || (bValue >= 0x20));
		}	
		/// <summary>
		/// Reads single bytes into a buffer of iMaxLength until a terminator arrives, the buffer is
		/// full, the timer expires or Abort is called. The buffer is returned at full size, and the
		/// caller uses iTotalBytesRead to know how much is valid.
		/// </summary>
		private			byte[]		ReadBytesUntilTermination	(char[] TerminationChars, int iMaxLength, ref COMSTAT ComStat, ref int iErrorFlags, TimeoutFlag tfTimeout, out int iTotalBytesRead, out int iTotalLegalCharsRead)
		{
			byte[]		bByte			= new byte[1]{0};
			// Sized to the cap, so a read that returns early leaves zeros after the bytes actually
			// read.
			byte[]		bBuffer			= new byte[iMaxLength];
			
			string		strReceived		= "";
			int			lRead			= 0;
			
			iTotalBytesRead				= 0;
			iTotalLegalCharsRead		= 0;
			int			iResult;
		
			// Wait
			Thread.Sleep(ReceiveDelay);

			// Set once a terminator has been seen; the terminator byte itself is kept in the
			// buffer.
			bool		bBreakOut		= false;
			

			// read Port until terminator sequence and setup for next message: 
			while ((!tfTimeout.TimeoutReached) &&
				   (iTotalBytesRead < iMaxLength) &&
				   (!this.Cancelled) &&
				   (!bBreakOut))
			{

				bool			bSuccess;
				if (UseOverlappedIO)
				{
					// A read that returns no byte counts as a failure, the same as an API error.
					bSuccess					= ReadFileOverlapped(bByte.Length, ref bByte, ref lRead)
						&& (lRead == 1);
				}
				else
				{
					bSuccess					= Win32API.ReadFile(this.GetHandle(),
						bByte, 1, ref lRead)
						&& (lRead == 1);
				}
				// Each byte is mapped through CharSetLookupTable before it is stored, counted or
				// checked against the terminators.
				if(bSuccess)
				{
					// this needed for the phones to work, which use the GSM char set
					bByte[0]				= ConvertToASCIICharSet(bByte[0], CharSetLookupTable);
					
					// Store result
					bBuffer[iTotalBytesRead++]		= bByte[0];
					
					// The legal count tells Read how large to make the filtered result.
					if (IsLegalChar(bByte[0]))
						iTotalLegalCharsRead						= iTotalLegalCharsRead + 1;

					// Early find of terminators
					strReceived											= strReceived + (char) bByte[0];
					
					// The whole text received so far is searched, so the loop stops on the byte
					// that is the first terminator.
					iResult												= strReceived.IndexOfAny(TerminationChars);
					if (iResult >= 0)
					{		
						bBreakOut										= true;
					}
				}
				else
				{

					// Check for errors
					SerialAPI.ClearCommError(GetHandle(), ref iErrorFlags, ref ComStat);
					// Throws on any reported error, so comm errors end the read with an exception.
					HandleCommError(iErrorFlags);

					// Wait
					if (iTotalBytesRead == 0)
					{
						// Waits again only while nothing has arrived; once bytes have come in, it
						// retries at once.
						Thread.Sleep(ReceiveDelay);
					}
				}
	
			}	// while TerminatorX does not appear - this loop checks for comm errors too
		
			// Cap result
			SerialAPI.ClearCommError(GetHandle(), ref iErrorFlags, ref ComStat);

			// The error state is cleared again before returning.
			return bBuffer;
		}
		/// <summary>
		/// Makes one read of whatever the driver reported queued, up to iMaxLength. ComStat comes
		/// from Read's ClearCommError, taken before the ReceiveDelay sleep, so bytes that arrive
		/// during the sleep wait for the next call.
		/// </summary>
		private			byte[]		ReadAllAvailableBytes		(int iMaxLength, ref COMSTAT ComStat, out int iTotalBytesRead, out int iTotalLegalCharsRead)
		{
			byte[]		bBuffer			= new byte[iMaxLength];

			// Wait
			Thread.Sleep(ReceiveDelay);

			int			iRead			= 0;
			iTotalBytesRead				= 0;
			iTotalLegalCharsRead		= 0;
			bool		bSuccess;

			// All bytes , unless last read > max bytes to be returned: 
			if (UseOverlappedIO)
			{
				// With 700 bytes queued and a cap of 512, 512 are read and 188 stay queued.
				bSuccess				= ReadFileOverlapped(Convert.ToInt32(Math.Min(ComStat.InQue, bBuffer.Length)), ref bBuffer, ref iRead);
			}
			else
			{

				bSuccess				= Win32API.ReadFile(GetHandle(), 
					bBuffer, 
					Convert.ToInt32(Math.Min(ComStat.InQue , iMaxLength)), 
					ref iRead);
			}
			if (bSuccess)
			{
				// Bytes read are mapped in place and counted as legal, the same as in the
				// terminator loop.
				iTotalBytesRead			= iRead; 
			
				for (int i = 0; i < iTotalBytesRead; i++)
				{
					// change buffer to contain output though..
					bBuffer[i]			= ConvertToASCIICharSet(bBuffer[i], CharSetLookupTable);

					if (IsLegalChar(bBuffer[i]))
						iTotalLegalCharsRead						= iTotalLegalCharsRead + 1;
				}
			}
			else
			{
				// Check for errors
				int		iErrorFlags		= 0;
				// On a failed read, a reported error throws; if none is reported, the zero-filled
				// buffer is returned with a count of 0.
				SerialAPI.ClearCommError(GetHandle(), ref iErrorFlags, ref ComStat);
				HandleCommError(iErrorFlags);
			}
					
			return bBuffer;
		}

		/// <summary>
		/// Uses the default cap of 512 bytes.
		/// </summary>
		public			byte[]		Read						(char[] TerminationChars)
		{
			return Read(TerminationChars, SerialPort.SERIAL_PORT_BUFFER_SIZE);
		}
		/// <summary>
		/// A length-only read is not terminated unless ReadUntilTermination is set.
		/// </summary>
		public			byte[]		Read						(int iMaxLength)
		{
			return Read(null, iMaxLength);
		}
		/// <summary>
		/// Returns only the legal bytes read; in text mode, 'O','K','\r' returns "OK" while
		/// CommsEvent carries all three bytes. Returns null when not terminated and nothing is
		/// queued. Throws when not connected, when the status query fails, on Abort or on timeout.
		/// </summary>
		public			byte[]		Read						(char[] terminationChars, int iMaxLength)
		{
			byte[]		bBuffer				= null;
			byte[]		bBufferBytes		= null;

			int			iErrorFlags			= 0;
			int			iTotalBytesRead		= 0;
			int			iTotalLegalCharsRead	= 0;
			 
			COMSTAT		ComStat				= new COMSTAT();

			if (this.IsConnected)
			{
				// Clears pending errors and takes the queue count that ReadAllAvailableBytes uses.
				bool		bSuccess	= SerialAPI.ClearCommError(GetHandle(), ref iErrorFlags, ref ComStat);

				if (bSuccess)
				{
					// The timer covers only this call.
					TimeoutFlag	tfTimeout	= new TimeoutFlag(this.TimeoutPeriod * 1000);							// Time-out period - milli-seconds

					// A null or empty terminator array means an untimed read of what is queued,
					// unless ReadUntilTermination sets TerminationChars.
					bool		bTerminated	= terminationChars != null && terminationChars.Length > 0;
					if (this.ReadUntilTermination == true)
					{
						if (!bTerminated)
							terminationChars					= this.TerminationChars.ToCharArray();
						bTerminated					= true;
					}

					// With no terminators and an empty queue, neither branch runs, so nothing is
					// read and no event fires.
					if (bTerminated)
						bBufferBytes				= ReadBytesUntilTermination(terminationChars, iMaxLength, ref ComStat, ref iErrorFlags, tfTimeout, out iTotalBytesRead, out iTotalLegalCharsRead);
					else if (ComStat.InQue > 0)
						bBufferBytes				= ReadAllAvailableBytes(iMaxLength, ref ComStat, out iTotalBytesRead, out iTotalLegalCharsRead);
					
					// Update timeout flag
					bool		bTimeout			= tfTimeout.TimeoutReached;
				
					// Extract only bytes read from temporary buffer- file read sets this value after returning
					if (bBufferBytes != null)
					{
						// Copies just the bytes read, removing the unused tail of the buffer.
						byte[]		bActual			= new byte[iTotalBytesRead];
						Array.Copy(bBufferBytes, 0, bActual, 0, bActual.Length);

						if (bActual != null)
						{
							int			iLegalCharsRead				= 0;
							// Sized from the legal count, so in text mode control bytes such as
							// the terminator are dropped.
							bBuffer									= new byte[iTotalLegalCharsRead];
							
							for (int i = 0; i < iTotalBytesRead; i++)
							{
								if (IsLegalChar(bActual[i]))
								{
									bBuffer[iLegalCharsRead++]		= bActual[i];
								}
							}

							if (bActual != null)
							{
								// The event gets every byte read, including control bytes, even
								// when there are none.
								FireCommEvent(CommsEvent, new SerialCommsEventArgs(this, (m_bReadingBackDuplexResponse)?CommsEventType.DuplexResponse:CommsEventType.Receive, bActual));
							}
						}
					}
				
					// Check for cancel flag
					if (this.Cancelled)
					{
						// The flag is cleared before throwing, so only this read is cancelled.
						// Data already read are logged but not returned.
						m_bCancelFlag				= false;
						throw new SCUserCancelException();
					}

					// Check for timeout
					if (bTimeout)
					{
						// Checked after cancel; any bytes read before the deadline are logged but
						// lost to the caller.
						throw new SCTimeoutException();
					}
				}
				else
				{
					// Raised when ClearCommError fails before any read is tried.
					throw new SerialCommsException("Failed to retreive comms buffer information");
				}
			}
			else
			{
				throw new SCNotConnectedException();
			}
			// Null when nothing was read.
			return bBuffer;
		}
		public			bool		ReadByte						(ref byte Byte)
		{
			byte[]		data			= this.Read(1);
			// False when nothing is queued, or in text mode when the byte read was a control byte,
			// which is still consumed.
			bool		success			= (data != null) && (data.Length == 1);
			if (success) Byte			= data[0];
			return success;
		}

		/// <summary>
		/// Reads up to IncomingStringTerminator, with the default cap.
		/// </summary>
		public			string		ReadString						()
		{
			return ReadString(SerialPort.SERIAL_PORT_BUFFER_SIZE, false);
		}
		public			string		ReadString						(bool a_blnAllBytes)
		{
			return ReadString(SerialPort.SERIAL_PORT_BUFFER_SIZE, a_blnAllBytes);
		}
		public			string		ReadString						(int iMaxLength)
		{
			return ReadString(iMaxLength, false);
		}
		/// <summary>
		/// Forces text mode for the read, so control bytes, including the terminator, never reach
		/// the string. a_blnAllBytes reads what is queued instead of waiting for the terminator.
		/// </summary>
		public			string		ReadString						(int iMaxLength, bool a_blnAllBytes)
		{
			bool		bOldBinaryDataValue		= this.BinaryData;
			// Restored in finally, even if Read throws.
			BinaryData					= false;	//Accept as strings

			byte[]		data			= null;
			try
			{
				if (a_blnAllBytes)
				{
					data					= this.Read(null, iMaxLength);
				}
				else
				{
					// Copies the terminator characters to an array; if IncomingStringTerminator is
					// empty, Read gets an empty array and does not wait for a terminator.
					char[]				chArray	= new char[this.IncomingStringTerminator.Length];
					for(int i = 0 ; i < this.IncomingStringTerminator.Length; i++)
					{
						chArray[i]			= this.IncomingStringTerminator[i];
					}
					data					= this.Read(chArray, iMaxLength);
				}
			}
			finally
			{
				BinaryData				= bOldBinaryDataValue;	//Restore
			}

			// Each byte becomes the char with the same code; a null read gives an empty string.
			string	result				= "";
			if (data != null)
			foreach(byte bValue in data)
			{
				result					+= Convert.ToChar(bValue);
			}

			if (result.StartsWith ("\n"))
			{
				PrimeWorks.CommonLib.ModelessMessageBox.Show("\n found at start on : " + result);
			}
			return result;
		}

		/// <summary>
		/// Wraps a single expected response into a list of one.
		/// </summary>
		public			string		ReadString						(string strExpectedResponse, ResponseCompareType eResponseCompareType)
		{
			return ReadString(strExpectedResponse, eResponseCompareType, SERIAL_PORT_BUFFER_SIZE);
		}
		public			string		ReadString						(string strExpectedResponse, ResponseCompareType eResponseCompareType, int iBufferSize)
		{
			ResponseInfo[]	arResponseInfo			= new ResponseInfo[1];
			
			arResponseInfo[0]						= new ResponseInfo(strExpectedResponse, eResponseCompareType);

			return this.ReadString(arResponseInfo, iBufferSize);

		}
		public			string		ReadString						(ResponseInfo[] ResponseInfoList)
		{
			return ReadString(ResponseInfoList, SERIAL_PORT_BUFFER_SIZE);
		}
		/// <summary>
		/// Keeps reading lines until one matches an entry, the timer expires or Abort is called,
		/// and returns that line. Each inner ReadString has its own timer and may throw
		/// SCTimeoutException itself; this timer bounds the total across repeated reads.
		/// </summary>
		public			string		ReadString						(ResponseInfo[] ResponseInfoList, int iBufferSize)
		{
			string				strResult				= "";
			// Zero means no matching line yet; an empty line also leaves it at zero, so reading
			// continues.
			int					iLength					= 0;
		
			// Compare responses in a char case-insensitive manner ideally
			for (int i = 0; i < ResponseInfoList.Length; i++)
				ResponseInfoList[i].Response			= ResponseInfoList[i].Response.ToUpper();

			// set timeout
			TimeoutFlag			tfTimeout				= new TimeoutFlag( TimeoutPeriod * 1000);							
		
			// Attempt response read
			while (iLength == 0 && !tfTimeout.TimeoutReached && !Cancelled)
			{
				// Reads up to IncomingStringTerminator each time.
				strResult								= this.ReadString(iBufferSize);

				// Process result
				iLength									= strResult.Length;
				
				// An empty list accepts the first non-empty line.
				bool			bReceivedExpectedResponse	= (ResponseInfoList.Length == 0);
				foreach (ResponseInfo objResponseInfo in ResponseInfoList)
				{
					if (objResponseInfo.Response.Length > 0)
					{
						switch(objResponseInfo.ResponseCompareType)
						{
							// The line is upper-cased to match the entries upper-cased above,
							// which also changes the caller's entries. The first entry that
							// matches wins.
							case ResponseCompareType.WholeString 	: bReceivedExpectedResponse	= strResult.ToUpper() == objResponseInfo.Response; break;
							case ResponseCompareType.AnyPartOfString: bReceivedExpectedResponse	= strResult.ToUpper().IndexOf(objResponseInfo.Response) >= 0; break;
							case ResponseCompareType.LeftOfString	: bReceivedExpectedResponse	= strResult.ToUpper().StartsWith(objResponseInfo.Response); break;
							case ResponseCompareType.RightOfString	: bReceivedExpectedResponse	= strResult.ToUpper().EndsWith(objResponseInfo.Response); break;
						}
					}
					else	// empty string found - must mean this method should continue until a time-out occurs (poll until response timesout)
					{
						// An entry with an empty response matches any non-empty line.
						bReceivedExpectedResponse	= true;
					}

					if (bReceivedExpectedResponse)
					{
						break;
					}
				}

				// If this response is not the one we were 	expecting go back for some more data
				if (!bReceivedExpectedResponse)
				{
					// A line that matches nothing is discarded, and the loop reads again.
					iLength								= 0;
				}
			}

			// Throws only when no line matched, so a match read after the timer expired is returned.
			if ((iLength == 0) && tfTimeout.TimeoutReached) throw new SCTimeoutException();
			
			return strResult;
		}
		#endregion

	

		#region Persistance
		/// <summary>
		/// Saves the settings as their connection string under HKEY_CURRENT_USER\RegistryPath.
		/// </summary>
		public void StoreSettings()
		{
			// CreateSubKey opens the key if it already exists.
			using (Microsoft.Win32.RegistryKey objKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
			{
				objKey.SetValue(REGISTRY_VALUE_NAME, GetConnectionString());
			}
		}

		/// <summary>
		/// Reads back what StoreSettings saved; where nothing was stored the settings stay as they are.
		/// </summary>
		public void RetrieveSettings()
		{
			using (Microsoft.Win32.RegistryKey objKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
			{
				// A missing key or a value that is not a string is treated as nothing stored.
				string	strConnectionString		= (objKey != null) ? objKey.GetValue(REGISTRY_VALUE_NAME) as string : null;
				// When connected, this may reconnect or reconfigure the open port.
				if (strConnectionString != null) SetConnectionString(strConnectionString);
			}
		}

		/// <summary>
		/// Name of the single registry value that holds the connection string.
		/// </summary>
		private const	string		REGISTRY_VALUE_NAME			= "ConnectionString";
		#endregion
	}
}
