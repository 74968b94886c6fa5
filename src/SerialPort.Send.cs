using System;
using System.Threading;
using Valmebex.Win32;

namespace Valmebex.SerialComms
{
	/// <summary>
	/// The write path and the overlapped read of SerialPort.
	/// </summary>
	public partial class SerialPort
	{
		#region Reads & Writes
		/// <summary>
		/// Appends OutgoingStringTerminator, converts to the device's char set and writes every
		/// byte after SendDelay ms. With DeviceHasDuplexResponse the echo is read back and must
		/// match what was sent. Returns false when not all bytes were written or the echo differs.
		/// </summary>
		public			bool		Send						(byte[] arBuffer)
		{
			if (!IsConnected)
			{
				throw new SCNotConnectedException();
			}

			byte[]		arSend			= new byte[arBuffer.Length + OutgoingStringTerminator.Length];
			arBuffer.CopyTo(arSend, 0);
			for (int i = 0; i < OutgoingStringTerminator.Length; i++)
			{
				arSend[arBuffer.Length + i]	= Convert.ToByte(OutgoingStringTerminator[i]);
			}

			// The echo comes back in ASCII once Read has converted it, so arSend stays as it is
			byte[]		arDevice		= (byte[]) arSend.Clone();
			ConvertFromASCIICharSet(arDevice, CharSetLookupTable);

			// Wait
			Thread.Sleep(SendDelay);

			int			iWritten		= 0;
			bool		bSuccess		= Win32API.WriteFile(GetHandle(), arDevice, arDevice.Length, ref iWritten)
										  && (iWritten == arDevice.Length);

			byte[]		arWritten		= new byte[iWritten];
			Array.Copy(arDevice, arWritten, iWritten);
			FireCommEvent(CommsEvent, new SerialCommsEventArgs(this, CommsEventType.Transmit, arWritten));

			if (bSuccess && DeviceHasDuplexResponse)
			{
				bSuccess				= ReadBackDuplexResponse(arSend);
			}

			return bSuccess;
		}
		/// <summary>
		/// Reads the device's echo of arSent, up to the outgoing terminator or else as many bytes
		/// as were sent, in binary mode so the terminator is kept for the compare.
		/// </summary>
		private			bool		ReadBackDuplexResponse		(byte[] arSent)
		{
			bool		bOldBinaryData			= BinaryData;
			bool		bOldReadUntilTermination	= ReadUntilTermination;
			string		strOldTerminationChars	= TerminationChars;

			try
			{
				m_bReadingBackDuplexResponse	= true;
				BinaryData						= true;
				ReadUntilTermination			= true;
				TerminationChars				= OutgoingStringTerminator;

				return ArrayCompare(Read(null, arSent.Length), arSent, arSent.Length);
			}
			finally
			{
				m_bReadingBackDuplexResponse	= false;
				BinaryData						= bOldBinaryData;
				ReadUntilTermination			= bOldReadUntilTermination;
				TerminationChars				= strOldTerminationChars;
			}
		}
		/// <summary>
		/// Reads up to iLength bytes into arBuffer through an OVERLAPPED, waiting for the result
		/// when the read is still pending.
		/// </summary>
		private			bool		ReadFileOverlapped			(int iLength, ref byte[] arBuffer, ref int iRead)
		{
			OVERLAPPED	objOverlapped	= new OVERLAPPED();

			bool		bSuccess		= Win32API.ReadFile(GetHandle(), arBuffer, iLength, ref iRead, ref objOverlapped)
										  || (Win32API.GetLastError() == Win32API.ERROR_IO_PENDING);

			return bSuccess && Win32API.GetOverlappedResult(GetHandle(), ref objOverlapped, ref iRead, true);
		}
		#endregion
	}
}
