/*
 * Builds the nested ExpandoObjects, dictionaries and lists that describe one analytics book to the
 * page script. The description covers task pane settings, undo/redo state, column sort, axis
 * hierarchies, slicers, panels, controls, the first connection and the sheet list. GenerateJson is
 * the entry point and calls each private Write helper in turn. Every helper reads the active sheet
 * of the book reached through MvcBook, so MvcBook must be set before any call.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Analytics;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.Analytics;
using TalmeVio.Web.Site.Data;
using Report = TalmeVio.Data.ReportDefinition.Report;
using SortingDirection = TalmeVio.SortingDirection;
using Tuple = System.Tuple;

namespace TalmeVio.Web.Site.UserControl.AnalyticsControls
{
	public class ScriptSerialiser : ScriptSerialiserBase
	{
		/// <summary>
		/// Controller, Book and Workbook all dereference this, so it must be assigned before any of
		/// them is read.
		/// </summary>
		public AnalyticsMvcBook MvcBook { get; set; }

		public TalmeVio.Web.Mvc.Controller.AnalyticsbookController Controller => MvcBook.Controller;
		public TalmeVio.Web.Mvc.Model.Analytics.Book Book => MvcBook.Book;
		protected override TalmeVio.Model.Workbook Workbook => Book.Workbook;
		
		/// <summary>
		/// When false, GenerateJson leaves out the Slicers member entirely rather than writing an
		/// empty list.
		/// </summary>
		public bool WriteSlicers { get; set; }


		public object GenerateJson()
		{
			dynamic result = new ExpandoObject();
			dynamic props = new ExpandoObject();
			result.props = props;
			props.TabID = Book.Guid.ToString();
			props.ReportTitle = Book.PublicationInfo.Name;
			props.ReportDescription = Book.PublicationInfo.Description;

			// ReportPath is only added for a non-empty path, so readers of the result must allow
			// for its absence.
			if (!string.IsNullOrEmpty(Book.FilePath))
			{
				props.ReportPath = Book.FilePath;
			}

			var pane = new Dictionary<string, object>
			{
				["enabled"] = Book.TaskPane.Enabled,
				["expanded"] = Book.TaskPane.Expanded,
				["mode"] = (int)Book.ActiveSheet.Layout.TaskPaneMode
			};
			props.TaskPaneSettings = pane;

			// The pane dictionary is already attached to props, so adding hasZ here still appears
			// in the output; it is only written in Hierarchies mode when the layout holds a small
			// multiple chart.
			if (Book.ActiveSheet.Layout.TaskPaneMode == TaskPaneModes.Hierarchies)
			{
				var smallMultiples = Book.ActiveSheet.Layout.Controls.OfType<TalmeVio.Model.SmallMultipleChart>().FirstOrDefault();
				if (smallMultiples != null) pane["hasZ"] = smallMultiples.HasZValues;
			}

			Controller.GetCanDos(out var canUndo, out var canRedo);
			props.CanUndo = canUndo;
			props.CanRedo = canRedo;

			props.ChangedHierarchies = Controller.ChangedHierarchies.ToArray();

			props.SheetDescription = SheetDescriptionBar.GenerateSheetDescription(DataEngine, Book.ActiveSheet, LangID);

			result.WebStyles = WriteWebStyles();
			props.ExistingSort = WriteSort();
			props.Axes = WriteHierarchies();
			if (WriteSlicers) result.Slicers = WriteSlicersScript();
			props.Panels = WritePanelsScript();
			result.Controls = WriteControlsScript();

			// Serialise the first connection.
			var conn = Book.Connections.First();
			// First throws when the book has no connections.
			dynamic props3 = new ExpandoObject();
			dynamic props4 = new ExpandoObject();
			props3.props = props4;
			props4.Id = conn.Id;
			props3.SerialisedConnStr = conn.Serialise();
			result.Connection = props3;

			var (sheets, newActiveSheetIndex) = WriteSheetsScript();
			props.Sheets = sheets;
			props.NewActiveSheetIndex = newActiveSheetIndex;

			return result;
		}


		/// <summary>
		/// Only the Columns axis is checked; the result is keyed by that enum's integer value as a
		/// string, or is null when no sorted column is found.
		/// </summary>
		private object WriteSort()
		{
			if (TryFindSorting(Axes.Columns, out var index, out var dir))
			{
				var result = new Dictionary<string, object>();
				result.Add(((int)Axes.Columns).ToString(), new Dictionary<string, object>
				{
					["index"] = index,
					["direction"] = (int)dir,
				});
				return result;
			}

			return null;
		}

		/// <summary>
		/// Matches the last Sorting set on the axis against the grid's column positions. Every
		/// column hierarchy must have exactly one selected member in the sort slice, otherwise
		/// nothing matches. With hierarchies Product and Region sliced to A and East, and columns
		/// (B,East),(A,East), the scan stops at index 1.
		/// </summary>
		bool TryFindSorting(Axes axis, out int index, out SortingDirection dir)
		{
			index = -1;
			dir = SortingDirection.None;
			bool found = false;

			var bookmodel = Book.ActiveSheet.Layout.Controls.OfType<TalmeVio.Model.Grid>().FirstOrDefault();
			if (bookmodel != null)
			{
				var report = Controller.GetLastAxisSet(axis) as Sorting;
				if (report != null)
				{
					if (bookmodel.MembersOnColumns.Count > 0 && bookmodel.MembersOnColumns.Count == report.Slice.Count)
					{
						var refmbrs = new string[bookmodel.MembersOnColumns.Count];
						for (int i = 0; i < bookmodel.MembersOnColumns.Count; i++)
						{
							var key = bookmodel.MembersOnColumns[i];
							var refdim = report.Slice[key.UniqueName];
							if (refdim != null && refdim.MemberSelections.Count == 1)
							{
								refmbrs[i] = refdim.MemberSelections[0].Item.UniqueName;
							}
						}

						// A null entry means a hierarchy was missing from the slice or had zero or
						// several selections.
						if (!refmbrs.Any(rm => rm == null))
						{
							// The position count is taken from the first hierarchy, so all column
							// member lists are expected to share that length.
							for (int i = 0; i < bookmodel.MembersOnColumns[0].Count; i++)
							{
								bool match = true;
								for (int j = 0; j < bookmodel.MembersOnColumns.Count; j++)
								{
									if (bookmodel.MembersOnColumns[j][i].UniqueName != refmbrs[j])
									{
										match = false;
										break;
									}
								}

								if (match)
								{
									index = i;
									dir = report.Direction.Value;
									found = true;
									break;
								}
							}
						}

					}
				}
			}

			return found;
		}


		private object WriteHierarchies()
		{
			var result = new Dictionary<string, object>();

			// Uses the report of the first non-null control; with no report the result is an empty
			// dictionary.
			var report = Book.ActiveSheet.Layout.Controls.FirstOrDefault(c => c != null).GetReport();
			if (report == null) return result;

			// Item2 says whether member selections are written for that axis; all start false.
			var axesToPublish = new[]
			{
				Tuple.Create(Axes.Pages, false),
				Tuple.Create(Axes.Rows, false),
				Tuple.Create(Axes.Columns, false),
				Tuple.Create(Axes.User, false),
				Tuple.Create(Axes.Filters, false),
				Tuple.Create(Axes.Z, false),
			};

			switch (Book.ActiveSheet.Layout.TaskPaneMode)
			{
				case TaskPaneModes.Select:
				case TaskPaneModes.Hierarchies:
					// Index 1 is the Rows entry, so reordering the array above would change which
					// axis gets selections.
					axesToPublish[1] = Tuple.Create(Axes.Rows, true);
					break;
			}


			foreach (var axisDetails in axesToPublish)
			{
				var dimlist = new List<object>();
				// Every listed axis gets a key, even when it has no dimensions and its list stays
				// empty.
				result[((int)axisDetails.Item1).ToString()] = dimlist;

				foreach (var dim in report.Axes[axisDetails.Item1].Dimensions)
				{
					dynamic props = new ExpandoObject();
					dimlist.Add(props);
					props.un = dim.UniqueName;
					props.cap = dim.Caption;
					if (axisDetails.Item2)
					{
						var mbrlist = new List<object>();
						props.selections = mbrlist;
						foreach (var m in dim.MemberSelections)
						{
							mbrlist.Add(new Dictionary<string, object>
							{
								["un"] = m.Item.UniqueName,
								["cap"] = m.Item.Caption,
							});
						}
					}
				}
			}

			return result;
		}

		private List<object> WriteSlicersScript()
		{
			var result = new List<object>();

			// The index passed on is the position in the full Slicers list, hidden slicers
			// included, so visible slicers can have gaps in their numbering.
			for (var i = 0; i < Book.ActiveSheet.Slicers.Count; ++i)
			{
				var slicer = (TalmeVio.Web.Mvc.Model.DimensionSlicer)Book.ActiveSheet.Slicers[i];
				if (slicer.Visible) result.Add(WriteSlicer(slicer, i));
			}

			return result;
		}

		private (object Sheets, object NewActiveSheetIndex) WriteSheetsScript()
		{
			// Select is lazy, so the sheet dictionaries are built only when the result is
			// enumerated.
			var sheets = Book.Sheets.Select((s, idx) =>
				new Dictionary<string, object>
				{
					["index"] = idx,
					["name"] = s.Name
				});

			// IndexOf gives -1 if the active sheet is not in Sheets.
			var newActiveSheetIndex = Book.Sheets.IndexOf(Book.ActiveSheet);
			return (sheets, newActiveSheetIndex);
		}

		private List<object> WritePanelsScript()
		{
			var result = new List<object>();
			foreach (var control in Book.ActiveSheet.Layout.Controls)
			{
				var controlTypeName = GetControlTypeName(control);

				result.Add(new Dictionary<string, object>()
				{
					["guid"] = control.Guid.ToString(),
					["type"] = controlTypeName
				});
			}
			return result;
		}

		/// <summary>
		/// Picks the name through the callback matching the control's kind; a null control yields
		/// null.
		/// </summary>
		private static string GetControlTypeName(IGuidObject ctrl) => ctrl?.ForControl(
			grd => "grid",
			tbl => "table",
			sli => "slicer",
			smc => "smallmultiplechart",
			tm => "treemap",
			vp => "viewport",
			pdp => "pagedviewport",
			map => "map");


		private List<object> WriteControlsScript()
		{
			// Only grids, small multiples and treemaps get initialisers; the table and slicer
			// callbacks are null.
			var scriptControls = Book.ActiveSheet.Layout.Controls.ForEachControl(
				grd => WriteGridInit(grd, 0),
				null,
				null,
				smc => WriteSmallMultipleInit((TalmeVio.Web.Mvc.Model.SmallMultipleChart)smc, false, false),
				tm => WriteTreemapInit((TalmeVio.Web.Mvc.Model.Treemap)tm, false, false)
			);
			var scriptTypes = Book.ActiveSheet.Layout.Controls.Select(x => GetControlTypeName(x));

			// Zip pairs scripts with type names by position and stops at the shorter sequence, so
			// ForEachControl must yield entries in layout order for the types to line up.
			return scriptControls.Zip(scriptTypes, (obj, type) => new Dictionary<string, object>()
			{
				["type"] = type,
				["object"] = obj
			}).Cast<object>().ToList();
		}

	}
}
