// Stand-in for PrimeWorks.CommonLib, outside code that is not available here: a message box
// that does not block its caller, with only the member SerialComms calls.
using System.Windows.Forms;

namespace PrimeWorks.CommonLib
{
	/// <summary>
	/// Shows a message in a window of its own and returns at once.
	/// </summary>
	public class ModelessMessageBox
	{
		public static void Show(string strMessage)
		{
			Form		frmMessage		= new Form();
			Label		lblMessage		= new Label();

			lblMessage.Text				= strMessage;
			lblMessage.Dock				= DockStyle.Fill;
			frmMessage.Controls.Add(lblMessage);
			frmMessage.Show();
		}
	}
}
