using System;
using System.Reflection;
using System.Windows.Forms;

namespace Valmebex.Utilities
{
	public class FormUtilities
	{
		/// <summary>
		/// Adds the handler to the named event of the control and of every control inside it.
		/// </summary>
		public static	void	RecursiveEventAssign	(Control objControl, string strEventName, Delegate objHandler)
		{
			EventInfo	objEventInfo	= objControl.GetType().GetEvent(strEventName);
			if (objEventInfo != null) objEventInfo.AddEventHandler(objControl, objHandler);

			foreach (Control objChild in objControl.Controls)
			{
				RecursiveEventAssign(objChild, strEventName, objHandler);
			}
		}
	}
}
