/*
 * Abstract base for the tabular member selectors, whose subclasses supply Connection, Column and
 * Report. SerialiseSelections builds a JSON string describing the current filter selections. When
 * Report is set, it uses every member column that has a Function and a non-empty selection filter;
 * otherwise it uses Column alone. Each column is written by WriteMemberSelections. Only range
 * items (objtype "R") and slicer items (objtype "S") are emitted, and their captions come from
 * TabularCaptionHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Server;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.Data;
using TalmeVio.View.Tabular;
using TalmeVio.Data.XmlaDataAccessors;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Model;

namespace SolreNix.UserControl
{
	public abstract partial class TabularMemberSelectorBase : TalmeVio.Web.Site.WebControls.UserControl, ITabularMemberSelectorBase
	{
		#region Properties
		public abstract Connection Connection { get; set; }

		public abstract MemberColumn Column { get; set; }

		public abstract TabularReport Report { get; set; }
		#endregion

		#region Methods
		protected string SerialiseSelections()
		{
			List<MemberColumn> columns = null;
			// Report takes precedence: if it is set but has no filtered columns, Column is not
			// consulted and null is returned.
			if (this.Report != null)
			{
				//Find columns that are filtered
				columns = this.Report.ColumnSets.SelectMany(cs => cs.OfType<MemberColumn>(), (cs, c) => new { cs, c }).Where(a => a.c.Function != null && TableController.GetSelectionFilterCollection(a.c).Items.Count > 0).Select(a => a.c).ToList();
			}
			else if (this.Column != null)
			{
				columns = new List<MemberColumn>();
				columns.Add(this.Column);	//Just this column
			}

			if (columns == null || columns.Count == 0)
			{
				return null;	//Not necessary
			}

			StringBuilder sb = new StringBuilder();

			// The separator starts empty and becomes a comma after the first column, so no leading
			// or trailing comma is written.
			string comma = "";
			sb.Append("{\"ColumnSelections\":[");
			foreach (MemberColumn c in columns)
			{
				sb.Append(comma);
				WriteMemberSelections(c, sb);
				comma = ",";
			}
			sb.Append("]}");

			return sb.ToString();
		}

		/// <summary>
		/// Writes one column's filter selections in the shape MemberSelector gives a hierarchy's:
		/// {"Table":..,"Column":..,"MemberSelections":[{"un":..,"cap":..,"objtype":"R"|"S"},..]}. Items that are neither
		/// range nor slicer selections are left out.
		/// </summary>
		private void WriteMemberSelections(MemberColumn c, StringBuilder sb)
		{
			sb.Append("{\"Table\":" + c.TableName.EscapeString(true) + ",\"Column\":" + c.ColumnName.EscapeString(true) + ",\"MemberSelections\":[");
			string selsep = "";
			foreach (IFilterItem item in TableController.GetSelectionFilterCollection(c).Items)
			{
				string val = null, cap = null, objtype = null;
				// The dynamic cast makes the runtime pick T from the item's actual
				// ArrayFilterItem<T> type when calling the generic method.
				if (item is IArrayFilterItem)
					GetMemberSelectionInfo(c, (dynamic)item, out val, out cap, out objtype);
				// A null objtype means the item was not an array item or held some other kind of
				// value, so it is left out.
				if (objtype == null)
					continue;
				sb.Append(selsep + "{\"un\":" + val.EscapeString(true) + ",\"cap\":" + cap.EscapeString(true) + ",\"objtype\":\"" + objtype + "\"}");
				selsep = ",";
			}
			sb.Append("]}");
		}

		private void GetMemberSelectionInfo<T>(Column col, TalmeVio.Data.TabularDefinition.ArrayFilterItem<T> sel, out string val, out string cap, out string objtype)
		{
			if (sel.Values is TalmeVio.Model.RangeVariableArray<T>)
			{
				RangeVariableArray<T> rvArray = (RangeVariableArray<T>)sel.Values;
				// A range is written as worksheet name, an asterisk, then address, e.g.
				// "Sheet1*A1:A5".
				val = rvArray.WorksheetName + "*" + rvArray.Address;
				cap = TabularCaptionHelper.GetFilterItemCaption(
				   base.DataEngine,
				   Connection,
				   CurrentCulture,
				   col,
				   sel, true);
				objtype = "R";
			}
			else if (sel.Values is DimensionSlicerVariable)
			{
				DimensionSlicerVariable dsv = (DimensionSlicerVariable)sel.Values;
				// A slicer variable with no slicer gives an empty identifier rather than null.
				val = dsv.Slicer == null ? "" : dsv.Slicer.Guid.ToString();
				cap = TabularCaptionHelper.GetFilterItemCaption(
				   base.DataEngine,
				   Connection,
				   CurrentCulture,
				   col,
				   sel, true);
				objtype = "S";
			}
			else
			{
				val = cap = objtype = null;
			}
		}
		#endregion
	}
}
