namespace TalmeVio.Extensions.UI
{
	using System.Collections.Generic;

	/// <summary>
	/// The UI extension interface. Extensions that work at a UI level
	/// (EG, to add toolbars or menus) must provide an implementation 
	/// of this interface
	/// </summary>
	public interface IUIExtension
	{
		/// <summary>
		/// Returns the toolbar buttons this extension adds.
		/// </summary>
		IEnumerable<Button> GetToolbarButtons();

		/// <summary>
		/// Returns the menu items; their OnClick handlers are fired through FireOnClick.
		/// </summary>
		IEnumerable<MenuItem> GetMenuItems();
	}
}
