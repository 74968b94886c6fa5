using System;
using System.Runtime.InteropServices;

namespace Valmebex.Win32
{
	/// <summary>
	/// Typed wrappers over the kernel32 file calls used to open, read, write and close a port.
	/// </summary>
	public class Win32API
	{
		private const string	DLL_PATH				= "kernel32.dll";
		public static readonly	IntPtr	INVALID_HANDLE_VALUE	= new IntPtr(-1);
		public const int		ERROR_IO_PENDING		= 997;

		[ DllImport( DLL_PATH, EntryPoint="CreateFile")]
		private static extern IntPtr CreateFile( string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile );

		[ DllImport( DLL_PATH, EntryPoint="CloseHandle")]
		public static extern bool CloseHandle( IntPtr hObject );

		[ DllImport( DLL_PATH, EntryPoint="ReadFile")]
		private static extern bool ReadFile( IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, IntPtr lpOverlapped );

		[ DllImport( DLL_PATH, EntryPoint="ReadFile")]
		public static extern bool ReadFile( IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, ref OVERLAPPED lpOverlapped );

		[ DllImport( DLL_PATH, EntryPoint="WriteFile")]
		private static extern bool WriteFile( IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, IntPtr lpOverlapped );

		[ DllImport( DLL_PATH, EntryPoint="GetOverlappedResult")]
		public static extern bool GetOverlappedResult( IntPtr hFile, ref OVERLAPPED lpOverlapped, ref int lpNumberOfBytesTransferred, bool bWait );

		[ DllImport( DLL_PATH, EntryPoint="GetLastError")]
		public static extern int GetLastError();

		/// <summary>
		/// Passes no security attributes, the argument kernel32 takes fourth.
		/// </summary>
		public static IntPtr CreateFile( string strFileName, GenericRights eRights, ShareMode eShareMode, CreationDisposition eCreationDisposition, FileAttributes eFileAttributes, IntPtr hTemplateFile )
		{
			return CreateFile( strFileName, (UInt32) eRights, (UInt32) eShareMode, IntPtr.Zero, (UInt32) eCreationDisposition, (UInt32) eFileAttributes, hTemplateFile );
		}

		/// <summary>
		/// A synchronous read: no OVERLAPPED is passed.
		/// </summary>
		public static bool ReadFile( IntPtr hFile, byte[] arBuffer, int iLength, ref int iRead )
		{
			return ReadFile( hFile, arBuffer, iLength, ref iRead, IntPtr.Zero );
		}

		public static bool WriteFile( IntPtr hFile, byte[] arBuffer, int iLength, ref int iWritten )
		{
			return WriteFile( hFile, arBuffer, iLength, ref iWritten, IntPtr.Zero );
		}

		/// <summary>
		/// CreateFile gives INVALID_HANDLE_VALUE on failure; zero is never a handle either.
		/// </summary>
		public static bool IsValidHandle( IntPtr hHandle )
		{
			return (hHandle != IntPtr.Zero) && (hHandle != INVALID_HANDLE_VALUE);
		}
	}

	[Flags]
	public enum GenericRights : uint
	{
		GENERIC_READ			= 0x80000000,
		GENERIC_WRITE			= 0x40000000,
		Read					= GENERIC_READ,
		Write					= GENERIC_WRITE
	}

	public enum ShareMode : uint
	{
		None					= 0
	}

	public enum CreationDisposition : uint
	{
		OPEN_EXISTING			= 3,
		OpenExisting			= OPEN_EXISTING
	}

	[Flags]
	public enum FileAttributes : uint
	{
		FILE_ATTRIBUTE_NORMAL	= 0x80
	}

	/// <summary>
	/// Mirrors the Win32 OVERLAPPED, so field order and widths must not change.
	/// </summary>
	public struct OVERLAPPED
	{
		public IntPtr	Internal;
		public IntPtr	InternalHigh;
		public UInt32	Offset;
		public UInt32	OffsetHigh;
		public IntPtr	hEvent;
	}
}
