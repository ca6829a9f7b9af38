namespace TalmeVio.Extensions.UI
{
	using System;

	/// <summary>
	/// Event data for a menu item click; handlers can set ContinueWithMenu to chain into another
	/// item.
	/// </summary>
	public class MenuItemClickEventArgs : EventArgs
	{
		/// <summary>
		/// Initialises a new instance of the MenuItemClickEventArgs class
		/// </summary>
		/// <param name="menuName">The name of the menu item</param>
		/// <param name="activeBook">The active workbook.</param>
		public MenuItemClickEventArgs( string menuName, IWorkbook activeBook )
		{
			// activeBook is stored as given and can be null, for example on the startup screen.
			MenuName = menuName; 
			ActiveBook = activeBook;
		}

		/// <summary>
		/// Gets the name of the menu item
		/// </summary>
		public string MenuName { get; private set; }

		/// <summary>
		/// Gets the active workbook.
		/// </summary>
		/// <value>The active book.</value>
		/// <remarks>This will be null if there is no active book, such as on the startup screen</remarks>
		public IWorkbook ActiveBook { get; private set; }

		/// <summary>
		/// If the ContinueWithMenu property is set when the event is handled, for example: MenuItemClickEventArgs.ContinueWithMenu == "Refresh", 
		/// then that menu item in the current group will then be executed.
		/// </summary>
		public string ContinueWithMenu { get; set; }
	}
}
