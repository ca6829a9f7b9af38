/*
 * Models menu entries (named actions, or typed separators and group titles) with optional
 * submenus, held in a list.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.Web.Site.UserControl
{
	public class MenuItem
	{
		public enum MenuItemTypes
		{
			Standard,
			Seperator,
			GroupTitle
		}

		public MenuItemTypes Type;
		public Menu SubMenu;

		/// <summary>
		/// Type keeps its default, Standard.
		/// </summary>
		public MenuItem(string Name, string Action)
		{
			this.Name = Name;
			this.Action = Action;
		}

		public MenuItem(MenuItemTypes Type)
		{
			this.Type = Type;
		}

		public string Name;
		public string Action;
	}

	public class MenuItemCollection : List<MenuItem>
	{
		/// <summary>
		/// Shadows List.Add to return the new item's index, e.g. 0 for the first item.
		/// </summary>
		public int Add(MenuItem Item)
		{
			base.Add(Item);
			return Count - 1;
		}

	}
}
