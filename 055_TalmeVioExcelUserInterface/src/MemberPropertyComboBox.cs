namespace TalmeVio.Excel.UserInterface
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Windows.Forms;

	/// <summary>
	/// Items are metadata dictionaries. Each must contain PROPERTY_NAME and PROPERTY_CAPTION, or
	/// reading them throws KeyNotFoundException.
	/// </summary>
	public class MemberPropertyComboBox : CustomItemComboBox< Dictionary<string, string> >
	{		
		private List<Dictionary<string, string>> _memberPropertyMetadata;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public List<Dictionary<string, string>> MemberPropertyMetadata
		{
			get
			{
				return _memberPropertyMetadata;
			}
			set
			{
				_memberPropertyMetadata = value;
				if (_memberPropertyMetadata != null)
				{
					// Sorted by caption ignoring case into a new list, so the caller's list keeps
					// its order. A null value is passed through unchanged.
					_memberPropertyMetadata = _memberPropertyMetadata.OrderBy(p => p["PROPERTY_CAPTION"], StringComparer.CurrentCultureIgnoreCase).ToList();
				}
				UpdateComboBox(_memberPropertyMetadata);
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public string SelectedPropertyName
		{
			get
			{
				if (SelectedItem == null)
				{
					return null;
				}
				else
				{
					// Returns the property name, not the caption shown in the list.
					return SelectedItem["PROPERTY_NAME"];
				}
			}
			set
			{
				// An unknown name leaves the selection unchanged. When names repeat, the first
				// match wins.
				foreach (MemberPropertyComboItem item in this.Items)
				{
					if (item.Name == value)
					{
						SelectedItem = item.ContainedItem;
						return;
					}
				}
			}
		}

		/// <summary>
		/// Create an instance of <see cref="ComboItem"/> that can be added to the drop-down list
		/// </summary>
		/// <param name="item">The <b>item</b> that the new <see cref="ComboItem"/> will contain</param>
		/// <returns>A new instance of ComboItem that can be added to the drop-down list</returns>
		protected override ComboItem CreateComboItem( Dictionary<string, string> item)
		{
			return new MemberPropertyComboItem(item);
		}

		/// <summary>
		/// The combo item used to render the caption and contain a ref to the real item
		/// </summary>
		private class MemberPropertyComboItem : ComboItem
		{
			/// <summary>
			/// Create a new instance of a member property item that can be added to the drop-down list
			/// </summary>
			/// <param name="metadata">The member property metadata that the new item will contain</param>
			public MemberPropertyComboItem(Dictionary<string, string> metadata)
				: base(metadata)
			{
				
			}

			public string Name
			{
				get
				{
					return ContainedItem["PROPERTY_NAME"];
				}
			}

			/// <summary>
			/// Gets the caption to display instead of the data contained by this item
			/// </summary>
			protected override string Caption
			{
				get
				{
					return ContainedItem["PROPERTY_CAPTION"];
				}
			}
		}
	}
}
