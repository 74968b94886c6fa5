using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Valmebex.SerialComms;
using Xunit;

/// <summary>
/// A pseudo-terminal pair made by socat in a temporary folder, COM5 and COM6, with COMPORT_DIR
/// pointing at it: what goes into COM5 comes out of COM6. Set before any port is opened.
/// </summary>
public class PortPair : IDisposable
{
	public readonly string	Folder		= Path.Combine(Path.GetTempPath(), "serialcomms-" + Guid.NewGuid().ToString("N"));
	private readonly Process	m_socat;

	public PortPair()
	{
		Directory.CreateDirectory(Folder);
		m_socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0}/COM5 pty,raw,echo=0,link={0}/COM6", Folder)) { UseShellExecute = false });
		for (int i = 0; i < 100 && !File.Exists(Folder + "/COM6"); i++) Thread.Sleep(50);
		Environment.SetEnvironmentVariable("COMPORT_DIR", Folder);
	}

	public void Dispose()
	{
		m_socat.Kill();
		Directory.Delete(Folder, true);
	}

	public static SerialPort Open(int iPort)
	{
		SerialPort	objPort	= new SerialPort();
		objPort.Connect(null, iPort, null);
		return objPort;
	}
}

[CollectionDefinition("Ports")]
public class PortsCollection : ICollectionFixture<PortPair> { }
