/*
 * Wraps one drop-down-list ComboBox in a user control that holds items of type T, each wrapped in
 * a ComboItem whose Caption becomes the shown text. Subclasses supply CreateComboItem and call
 * UpdateComboBox to refill the list, while callers read and write SelectedItem as a T and listen
 * to SelectedItemChanged. The inner box is built by InitializeComponent from the constructor, and
 * its SelectedIndexChanged is relayed as SelectedItemChanged carrying the unwrapped item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface
{
	/// <typeparam name="T">The type of item that the combobox contains</typeparam>
	public abstract class CustomItemComboBox<T> : UserControl where T : class
	{
		private ComboBox _combobox = null;

		private IContainer components = null;

		public CustomItemComboBox ()
		{
			InitializeComponent();
		}
		protected ComboBox.ObjectCollection Items
		{
			get { return _combobox.Items; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public int SelectedIndex
		{
			get { return _combobox.SelectedIndex; }
			set { _combobox.SelectedIndex = value; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public int ItemCount
		{
			get { return _combobox.Items.Count; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public T SelectedItem
		{
			get { return GetSelectedItem(); }
			set { SetSelectedItem(value); }
		}

		/// <summary>
		/// Unwraps the selected ComboItem; with nothing selected the result is null, as T is
		/// limited to reference types.
		/// </summary>
		private T GetSelectedItem ()
		{
			return _combobox.SelectedItem != null
				? ((ComboItem)_combobox.SelectedItem).ContainedItem
				: default(T);
		}

		/// <summary>
		/// Picks the first item whose RefersTo accepts newSelection; when none matches, the current
		/// selection is kept rather than cleared.
		/// </summary>
		private void SetSelectedItem (T newSelection)
		{
			foreach (ComboItem item in _combobox.Items) {
				if (item.RefersTo(newSelection)) {
					_combobox.SelectedItem = item;
					break;
				}
			}
		}

		/// <summary>
		/// The list is cleared first, so a null or empty sequence leaves it empty. For a non-empty
		/// list, index 0 is selected, which raises SelectedIndexChanged; refilling with three
		/// reports therefore selects the first and fires SelectedItemChanged with it.
		/// </summary>
		protected void UpdateComboBox (IEnumerable<T> items)
		{
			_combobox.Items.Clear();
			if (items == null || !items.Any()) { return; }
			_combobox.Items.AddRange(items.Select(item => CreateComboItem(item)).ToArray<object>());
			if (_combobox.Items.Count > 0) {
				_combobox.SelectedIndex = 0; //Trigger redrawing of the object parts
			}
		}

		public event EventHandler<ItemEventArgs> SelectedItemChanged;
		protected virtual void OnSelectedItemChanged (ItemEventArgs e)
		{
			SelectedItemChanged?.Invoke(this, e);
		}

		protected abstract ComboItem CreateComboItem (T item);

		public class ItemEventArgs : EventArgs
		{
			public readonly T NewItem;
			public ItemEventArgs (T newItem)
			{
				NewItem = newItem;
			}
		}
		protected abstract class ComboItem
		{
			protected abstract string Caption { get; }

			public T ContainedItem { get; private set; }
			public ComboItem (T containedItem)
			{
				ContainedItem = containedItem;
			}
			/// <summary>
			/// By default this is reference equality, since the class constraint makes == on T
			/// compare references; subclasses may override it to match another way.
			/// </summary>
			public virtual bool RefersTo (T item)
			{
				return this.ContainedItem == item;
			}
			/// <summary>
			/// ComboBox shows each item through ToString, so Caption is the text the user sees.
			/// </summary>
			public override string ToString ()
			{
				return Caption;
			}
		}

		/// <summary>
		/// Relays the inner box's change as a typed event carrying the unwrapped item, or null when
		/// nothing is selected.
		/// </summary>
		private void _combobox_SelectedIndexChanged (object sender, EventArgs e)
		{
			OnSelectedItemChanged(new ItemEventArgs(GetSelectedItem()));
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent ()
		{
			this._combobox = new ComboBox();
			this.SuspendLayout();
			// 
			// _combobox
			// 
			this._combobox.Dock = DockStyle.Fill;
			// DropDownList lets the user pick only listed items, never type free text.
			this._combobox.DropDownStyle = ComboBoxStyle.DropDownList;
			this._combobox.FormattingEnabled = true;
			this._combobox.Location = new Point(0, 0);
			this._combobox.Name = "_combobox";
			this._combobox.Size = new Size(150, 21);
			this._combobox.TabIndex = 0;
			this._combobox.SelectedIndexChanged += new EventHandler(this._combobox_SelectedIndexChanged);
			// 
			// CustomItemComboBox
			// 
			this.Controls.Add(this._combobox);
			this.Name = "ConnectionsComboBox";
			this.Size = new Size(150, 21);
			this.ResumeLayout(false);
		}
	}
}
