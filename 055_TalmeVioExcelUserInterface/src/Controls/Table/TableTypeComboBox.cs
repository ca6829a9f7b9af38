/*
 * A read-only drop-down of table source types, where each item pairs a Type with a localized
 * caption. SetTypes can narrow the list to a given set of types, and SelectedType reads or sets
 * the choice by Type.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using TalmeVio.Resources;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Data.Relational;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data.ReportDefinition;


namespace TalmeVio.Excel.UserInterface.Controls.Table
{
	public class TableTypeComboBox: ComboBox
	{
		public TableTypeComboBox()
		{
			DropDownStyle = ComboBoxStyle.DropDownList;
			// Null skips filtering, so all seven entries are listed.
			SetTypes(null);
		}

		public void SetTypes(IEnumerable<Type> types)
		{
			Items.Clear();

			// The SQL and DAX captions reuse texts with "..." removed.
			this.Items.AddRange(new Object[] {
				DropDownWrapperItemHelper.Create(typeof(QueryStoredInDataSource), TextResources.GetString("StoredQuery")),
				DropDownWrapperItemHelper.Create(typeof(SqlQuery), TextResources.GetString("mnuInsertTableSQL").Replace("...", "")),
				DropDownWrapperItemHelper.Create(typeof(TabularReport), TextResources.GetString("mnuInsertTableDax").Replace("...", "")),
				DropDownWrapperItemHelper.Create(typeof(GridTableReport), TextResources.GetString("Grid")),
				DropDownWrapperItemHelper.Create(typeof(Report), TextResources.GetString("GridSimple")),
				DropDownWrapperItemHelper.Create(typeof(ODataQuery), TextResources.GetString("ODataConnection")),
				DropDownWrapperItemHelper.Create(typeof(RangeTable), TextResources.GetString("Range")),
			});

			if (types != null)
			{
				// Walks backward so RemoveAt doesn't shift items not yet checked. For example,
				// removing index 5 leaves indexes 0–4 where they were.
				for (int i = Items.Count - 1; i >= 0; --i)
				{
					if (!types.Contains(((DropDownWrapperItem<Type>)Items[i]).Value))
						Items.RemoveAt(i);
				}
			}

			// Selects the first entry that survived filtering, so the order above sets the
			// default.
			SelectedIndex = 0;
		}

		/// <summary>
		/// Empty nested class that serves as the Type key for the Grid entry.
		/// </summary>
		public class GridTableReport { }

		public Type SelectedType { get => DropDownWrapperItemHelper.GetSelectedValue<Type>(this); set { DropDownWrapperItemHelper.SetSelectedItem(this, value); } }
	}
}
