namespace TalmeVio.Extensions.UI
{
	using System;

	/// <summary>
	/// Class to represent a menu item for TalmeVio's UI
	/// </summary>
	public class MenuItem
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MenuItem"/> class.
		/// </summary>
		/// <param name="section">
		/// The section.
		/// </param>
		/// <param name="name">
		/// The name.
		/// </param>
		/// <param name="caption">
		/// The caption.
		/// </param>
		public MenuItem(string section, string name, string caption)
		{
			Section = section;
			Name = name;
			Caption = caption;
		}

		/// <summary>
		/// Gets or sets the name of the button
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the display Caption of the button. This is only used for 
		/// inside submenus, in toolbars the image URL is used instead
		/// </summary>
		public string Caption { get; set; }

		/// <summary>
		/// Gets or sets the Section that the click appears in
		/// </summary>
		public string Section { get; set; }

		/// <summary>
		/// Occurs when User clicks on a menu item.
		/// </summary>
		public event EventHandler<MenuItemClickEventArgs> OnClick;

		/// <summary>
		/// Returns the handler's ContinueWithMenu when OnClick has subscribers, otherwise an empty
		/// string; a handler that never sets it makes the result null.
		/// </summary>
		public string FireOnClick(string name, IWorkbook activeBook)
		{
			if ( OnClick != null )
			{
				// A new args object is created on each click, so ContinueWithMenu always starts
				// out null.
				var args = new MenuItemClickEventArgs(name, activeBook);
				OnClick( this, args );
				// With several subscribers, whichever one sets ContinueWithMenu last decides the
				// value.
				return args.ContinueWithMenu;
			}

			return "";
		}
	}
}
