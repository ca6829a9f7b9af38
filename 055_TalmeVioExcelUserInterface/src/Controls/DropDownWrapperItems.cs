/*
 * Wraps typed values as list items that display Text through ToString while code reads back Value.
 * Items get their text either explicitly or from a TextResources lookup. The selection helpers
 * cast every list entry back to DropDownWrapperItem<T>, so every item in a control used with them
 * must be of that exact generic type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Resources;
namespace TalmeVio.Excel.UserInterface.Controls
{
	public class DropDownWrapperItem<T> {
		internal T Value { get; private set; }
		internal string Text { get; private set; }
		internal DropDownWrapperItem(T value, string text) {
			Value = value;
			Text = text;
		}
		/// <summary>
		/// ComboBox and ListBox display an item's ToString, so this is what the user sees.
		/// </summary>
		public override string ToString() => Text;
	}
	public static class DropDownWrapperItemHelper {
		public static DropDownWrapperItem<T> Create<T>(T value, string text) { return new DropDownWrapperItem<T>(value, text); }
		public static DropDownWrapperItem<T> Create<T>(T value) {
			// Attempt to get name from resources
			string key = typeof(T).Name + "_" + value.ToString();
			string name = TextResources.GetString(key);
			// A miss is detected by GetString returning the key itself; if both lookups miss, name
			// keeps the first lookup's result.
			if (name == key) {
				// Not found - try singular (which can actually be more reliable from the resource file)
				key = typeof(T).Name + "." + value.ToString();
				string singularName = TextResources.GetString(key);
				if (singularName != key) name = singularName;
			}
			return new DropDownWrapperItem<T>(value, name);
		}
		/// <summary>
		/// Enum.GetValues requires T to be an enum type.
		/// </summary>
		public static DropDownWrapperItem<T>[] CreateEnumItems<T>() => CreateEnumItems<T>(System.Enum.GetValues(typeof(T)).Cast<T>());
		public static DropDownWrapperItem<T>[] CreateEnumItems<T>(params T[] values) {
			// The cast makes this call bind to the IEnumerable overload; passing the array as it
			// is would pick this params overload again and recurse.
			return CreateEnumItems<T>((IEnumerable<T>)values);
		}
		public static DropDownWrapperItem<T>[] CreateEnumItems<T>(IEnumerable<T> values) {
			return values.Select(val => Create(val)).ToArray();
		}
		/// <summary>Set a DropDownWrapperItem selected given its generic value</summary>
		/// <returns>true if value found</returns>
		public static bool SetSelectedItem<T>(this ComboBox cbo, T value) {
			// A null value returns false and leaves the selection alone; otherwise the first item
			// whose Value equals it is selected.
			if (value != null) {
				for (int index = 0; index < cbo.Items.Count; index++) {
					DropDownWrapperItem<T> wrapper = (DropDownWrapperItem<T>)cbo.Items[index];
					if (value.Equals(wrapper.Value)) {
						cbo.SelectedIndex = index;
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>Get the value, given the selected DropDownWrapperItem</summary>
		public static T GetSelectedValue<T>(this ComboBox cbo) {
			if (cbo.SelectedItem == null)
				return default(T);
			DropDownWrapperItem<T> wrapper = (DropDownWrapperItem<T>)cbo.SelectedItem;
			return wrapper.Value;
		}
		/// <summary>Get the value, given the selected DropDownWrapperItem</summary>
		public static T GetSelectedValue<T>(ListBox lbo) {
			if (lbo.SelectedItem == null)
				return default(T);
			DropDownWrapperItem<T> wrapper = (DropDownWrapperItem<T>)lbo.SelectedItem;
			return wrapper.Value;
		}
		/// <summary>Get the value, given the index of the DropDownWrapperItem</summary>
		public static T GetItemValue<T>(ListBox lbo, int index) {
			// An index at or past Count returns default(T) instead of throwing.
			if (lbo.Items.Count <= index)
				return default(T);
			DropDownWrapperItem<T> wrapper = (DropDownWrapperItem<T>)lbo.Items[index];
			return wrapper.Value;
		}
	}
	/// <summary>
	/// Two items count as equal when their Values match, whatever their Text, e.g. for Distinct
	/// over wrapper items.
	/// </summary>
	public class DropDownWrapperItemEqualityComparer<T> : IEqualityComparer<DropDownWrapperItem<T>> {
		public bool Equals(DropDownWrapperItem<T> x, DropDownWrapperItem<T> y) { return EqualityComparer<T>.Default.Equals(x.Value, y.Value); }
		public int GetHashCode(DropDownWrapperItem<T> obj) { return obj.Value.GetHashCode(); }
	}
}
