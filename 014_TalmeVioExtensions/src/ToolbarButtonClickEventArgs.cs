namespace TalmeVio.Extensions
{
	using System;

	/// <summary>
	/// Event data raised when a toolbar button is clicked; it carries only the button's name.
	/// </summary>
	public class ToolbarButtonClickEventArgs : EventArgs
	{
		/// <summary>
		/// Initialises a new instance of the <see cref="ToolbarButtonClickEventArgs"/> class.
		/// </summary>
		/// <param name="buttonName">The name of the clicked button</param>
		public ToolbarButtonClickEventArgs(string buttonName)
		{
			// The name is stored as passed, with no check that it matches any defined button.
			ButtonName = buttonName;
		}

		/// <summary>
		/// Gets the name of the clicked button
		/// </summary>
		public string ButtonName { get; private set; }
	}
}
