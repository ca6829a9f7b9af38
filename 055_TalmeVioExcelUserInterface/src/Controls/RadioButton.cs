/*
 * Extends the standard radio button so double-clicks reach subscribers: the constructor enables
 * click styles, and the OnMouseDoubleClick override raises this class's own MouseDoubleClick
 * event.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public class RadioButton : System.Windows.Forms.RadioButton
	{
		public RadioButton()
		{
			// Both styles are turned on so the control reports double-clicks to
			// OnMouseDoubleClick.
			SetStyle(System.Windows.Forms.ControlStyles.StandardClick | System.Windows.Forms.ControlStyles.StandardDoubleClick, true);
		}

		/// <summary>
		/// Declare the MouseDoubleClick event
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Always), Browsable(true)]
		public event System.Windows.Forms.MouseEventHandler MouseDoubleClick;


		protected override void OnMouseDoubleClick(System.Windows.Forms.MouseEventArgs e)
		{
			// Call the event handler if it's defined
			System.Windows.Forms.MouseEventHandler clickEvent = MouseDoubleClick;
			// Reading the event into a local first keeps the delegate fixed between the null check
			// and the call.
			if (clickEvent != null)
			{
				clickEvent(this, e);
			}
		}
	}
}
