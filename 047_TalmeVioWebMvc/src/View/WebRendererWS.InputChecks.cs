using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.Widgets;
using TalmeVio.Resources;
using TalmeVio.Web.Mvc.Model;
using BusinessChart = TalmeVio.Web.Mvc.Model.BusinessChart;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
using Pager = TalmeVio.Model.Pager;
using Report = TalmeVio.Data.ReportDefinition.Report;
using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
using Range = TalmeVio.Model.Range;
using Filter = TalmeVio.Model.PowerBI.Filter;

namespace TalmeVio.Web.Mvc.View
{
	/// <summary>
	/// A renderer for WPA.
	/// </summary>
	public partial class WebRendererWS : IRendererWS
	{
		#region IsDependent Functions

		/// <summary>
		/// Finds any drivers for an SmallMultiple.
		/// </summary>
		/// <param name="smallmult">SmallMultiple to evaluate</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasInputs(SmallMultipleChart smallmult)
		{
			ReportInputTypes inputType;
			Axes[] axes;
			if (smallmult.DataSourceType == DataSourceTypes.Cube)
			{
				axes = new[] { Axes.Pages, Axes.Rows, Axes.Columns, Axes.Sections, Axes.Chapters };
				inputType = this.HasInputs(smallmult.Report, "smallmultiple", smallmult.Title, axes);
			}
			else if (smallmult.DataSourceType == DataSourceTypes.TableQuery)
			{
				// An SQL source has no OLAP axes, so the iterator below is passed an empty axis
				// list.
				axes = new Axes[] { };
				inputType = this.HasInputs(smallmult.Query, "smallmultiple", smallmult.Title);
			}
			else if (smallmult.DataSourceType == DataSourceTypes.Range)
			{
				// A range source is always treated as range driven, whatever the iterator finds.
				axes = new Axes[] { };
				inputType = ReportInputTypes.DrivenRange;
			}
			else
			{
				// Any other data source type is rejected rather than reported as having no inputs.
				throw new NotImplementedException();
			}

			// The iterator is built with a null callback because it only answers HasRangeInputs
			// here and never triggers a refresh. For SQL and Range sources the axes list is empty,
			// so only the mapping ranges themselves are checked.
			GatherSmallMultipleInputsIterator iter = new GatherSmallMultipleInputsIterator(this.Book, smallmult, null);
			if (iter.HasRangeInputs(axes))
			{
				// Mapping-range drivers add to whatever the data source reported, so a SQL small
				// multiple can end up with both SetProperty and DrivenRange.
				inputType |= ReportInputTypes.DrivenRange;
			}

			return inputType;
		}

		/// <summary>
		/// Finds any drivers for a BusinessChart.
		/// </summary>
		/// <param name="buschart">BusinessChart to evaluate</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasInputs(BusinessChart buschart)
		{
			if (buschart.DataSourceType == DataSourceTypes.Cube)
			{
				// Business charts on a Talmevio source are rejected here, as they are in
				// GatherInputs(BusinessChart).
				throw new NotImplementedException();
			}
			else
			{
				ReportInputTypes inputType;

				if (buschart.DataSourceType == DataSourceTypes.TableQuery)
				{
					inputType = this.HasInputs(buschart.Query, "businesschart", buschart.Title);
				}
				else if (buschart.DataSourceType == DataSourceTypes.Range)
				{
					inputType = ReportInputTypes.DrivenRange;
				}
				else
				{
					throw new NotImplementedException();
				}

				return inputType;
			}
		}

		/// <summary>
		/// Finds any drivers for an Treemap.
		/// </summary>
		/// <param name="tree">Treemap to evaluate</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasInputs(TalmeVio.Model.Treemap tree)
		{
			if (tree.DataSourceType == DataSourceTypes.Cube)
			{
				Axes[] axes = { Axes.Pages, Axes.Rows, Axes.Columns, Axes.Sections };
				return this.HasInputs(tree.Report, "treemap", tree.Caption, axes);
			}
			else if (tree.DataSourceType == DataSourceTypes.TableQuery)
			{
				return this.HasInputs(tree.Query, "treemap", tree.Caption);
			}
            else if (tree.DataSourceType == DataSourceTypes.Range)
            {
                return ReportInputTypes.DrivenRange;
            }
            else
            {
                throw new NotImplementedException();
            }
        }

		/// <summary>
		/// Finds any drivers for an Repeater.
		/// </summary>
		/// <param name="repeater">Repeater to evaluate</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasInputs(Repeater repeater)
		{
			// SetProperty is reported only when the repeater has at least one pager and some
			// pager-type XL3SetProperty function names the repeater's caption.
			ReportInputTypes inputType = Book.FindPagersForReport(repeater).Any(pgr => this.HasXL3SetProperty("pager", repeater.Caption))
				                             ? ReportInputTypes.SetProperty
				                             : ReportInputTypes.None;

			// The result is the union over all data sources, so a single driven data source marks
			// the whole repeater as driven.
			ReportInputTypes forType = ReportInputTypes.None;
			foreach (Repeater.DataSource ds in repeater.DataSources)
			{
				forType |= this.HasInputs(repeater, ds);
			}

			return inputType | forType;
		}

		/// <summary>
		/// Finds the driving ranges for a repeater object.
		/// </summary>
		/// <param name="repeater">The repeater containing the object</param>
		/// <param name="ds">The datasource for the Repeater - each OLAP report is held separately.</param>
		/// <returns>Types of report driving</returns>
		protected ReportInputTypes HasInputs(Repeater repeater, Repeater.DataSource ds)
		{
			if (ds.DataSourceType == DataSourceTypes.Cube)
			{
				Axes[] axes = { Axes.Rows, Axes.Columns };
				return this.HasInputs(ds.Report, "repeater", repeater.Caption, axes);
			}
			else if (ds.DataSourceType == DataSourceTypes.TableQuery)
			{
				return this.HasInputs(ds.Query, "repeater", repeater.Caption);
			}
            else if (ds.DataSourceType == DataSourceTypes.Range)
            {
                return ReportInputTypes.DrivenRange;
            }
            else
            {
                throw new NotImplementedException();
            }
        }

		/// <summary>
		/// Finds any drivers for an DimensionSlicer.
		/// </summary>
		/// <param name="slicer">DimensionSlicer to evaluate</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasInputs(DimensionSlicer slicer)
		{
			// A custom query bound to a range variable counts as range driven before the data
			// source type is looked at. A custom query given as plain text falls through to the
			// switch.
			if (slicer.HasCustomQueryText && (slicer.CustomQueryText is IRangeVariable))
			{
				return ReportInputTypes.DrivenRange;
			}

			switch (slicer.DataSourceType)
			{
				case DataSourceTypes.Cube:
					Axes[] axes = { Axes.Rows, Axes.Columns };
					return this.HasInputs(slicer.Report, "slicer", slicer.Name, axes);

				case DataSourceTypes.Range:
					return ReportInputTypes.DrivenRange;

				case DataSourceTypes.TableQuery:
					return this.HasInputs(slicer.Query, "slicer", slicer.Name);

				// Tabular slicers never report inputs, so GatherInputs(DimensionSlicer) returns
				// early for them.
				case DataSourceTypes.Tabular:
					return ReportInputTypes.None;

				default:
					throw new NotImplementedException("Unknown InputType.");
			}
		}

		/// <summary>
		/// Finds any drivers for a dashboard sheet.
		/// </summary>
		/// <param name="dash">Dashboard to evaluate</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasInputs(Worksheet dash)
		{
			ReportInputTypes inputType = ReportInputTypes.None;

			// Only sheets flagged as dashboards can be driven by SetProperty. Other sheets always
			// give None.
			if (dash.IsDashboard && this.HasXL3SetProperty("dashboard", dash.Name))
			{
				inputType |= ReportInputTypes.SetProperty;
			}

			return inputType;
		}

		/// <summary>
		/// Finds any drivers for a Power BI Object.
		/// </summary>
		/// <param name="dispObj">Power BI Object to evaluate</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasInputs(DisplayObject dispObj)
		{
			ReportInputTypes inputType = ReportInputTypes.None;
			// A filter counts only when its value is a range variable. Literal filter values never
			// make the object driven.
			if (dispObj.Filters.Any(f => f.Value is IRangeVariable))
			{
				inputType |= ReportInputTypes.DrivenRange;
			}

			return inputType;
		}

		/// <summary>
		/// Finds any drivers for a WidgetContainer.
		/// </summary>
		/// <param name="wc">WidgetContainer to evaluate</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasInputs(WidgetContainer wc)
		{
			ReportInputTypes inputType = ReportInputTypes.None;
			if (wc.Inputs.Any(i => i.Value is IRangeVariable))
			{
				inputType |= ReportInputTypes.DrivenRange;
			}

			return inputType;
		}

		/// <summary>
		/// Checks and calculates a dashboard sheet if its driving ranges change.
		/// </summary>
		/// <param name="dash">Dashboard to evaluate</param>
		public void CheckDashboardSheet(Worksheet dash)
		{
			ReportInputTypes inputType = this.HasInputs(dash);
			// A fresh DependentItem is passed because a dashboard sheet has no object of its own
			// that could be the source of the change.
			this.CalculateIfRequired(new DependentItem(), inputType);
		}

		/// <summary>
		/// Finds any drivers for a report in a certain axis.
		/// </summary>
		/// <param name="rep">Report to find driven ranges in</param>
		/// <param name="ObjectType">The type of parent object</param>
		/// <param name="ObjectID">The ID of the calling object that needs to be compared</param>
		/// <param name="axes">Axes to find driven ranges in</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasInputs(Report rep, string ObjectType, string ObjectID, params Axes[] axes)
		{
			ReportInputTypes inputType = ReportInputTypes.None;

			// Matching is done on the object type string and the ID. Callers must pass the same
			// type literal ("grid", "slicer" and so on) that the sheet functions use.
			if (this.HasXL3SetProperty(ObjectType, ObjectID))
			{
				inputType |= ReportInputTypes.SetProperty;
			}

			// The axes limit where driving ranges are looked for. For example, a repeater passes
			// only Row and Column, so page-axis drivers are not reported for it.
			IEnumerable<Range> drivingRanges = rep.GetDrivingRanges(axes);
			if (drivingRanges.Any())
			{
				inputType |= ReportInputTypes.DrivenRange;
			}

			return inputType;
		}

		/// <summary>
		/// Finds any Non Query related drivers for a RangeDrivenObject
		/// </summary>
		/// <param name="obj">RangeDrivenObject to find driven ranges in</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasNonQueryInputs(IDataSourcedObject obj)
		{
			var inputType = ReportInputTypes.None;

			// Only client-set driving ranges are considered here. SetProperty functions and query
			// ranges are left out.
			IEnumerable<Range> drivingRanges = obj.GetClientSetsDrivingRanges();
			if (drivingRanges.Any())
			{
				inputType |= ReportInputTypes.DrivenRange;
			}

			return inputType;
		}

		/// <summary>
		/// Finds any drivers for a TableQuery
		/// </summary>
		/// <param name="rep">Report to find driven ranges in</param>
		/// <param name="ObjectType">The type of parent object</param>
		/// <param name="ObjectID">The ID of the calling object that needs to be compared</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes ITableQueryHasInputs(ITableQuery rep, string ObjectType, string ObjectID)
		{
			var inputType = ReportInputTypes.None;

			if (this.HasXL3SetProperty(ObjectType, ObjectID))
			{
				inputType |= ReportInputTypes.SetProperty;
			}

			IEnumerable<Range> drivingRanges = rep.GetDrivingRanges();
			if (drivingRanges.Any())
			{
				inputType |= ReportInputTypes.DrivenRange;
			}

			return inputType;
		}

		/// <summary>
		/// Finds any drivers for a variable", in collection
		/// </summary>
		/// <param name="namedRanges">Collection of variables</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasInputs<TLinkType>(LinkedNamedRangeCollection<TLinkType> namedRanges)
			where TLinkType : struct, IFormattable, IConvertible, IComparable
		{
			var inputType = ReportInputTypes.None;
			foreach (LinkedNamedRange<TLinkType> variable in namedRanges)
			{
				inputType |= this.HasInputs(variable.Options);
			}

			return inputType;
		}

		/// <summary>
		/// Finds any drivers for a variable", in collection
		/// </summary>
		/// <param name="vars">Collection of variables</param>
		/// <returns>All driving ranges.</returns>
		protected ReportInputTypes HasInputs(VariableCollection vars)
		{
			// One range variable in the collection is enough. An empty collection gives None.
			if (vars.Any(v => v is IRangeVariable))
			{
				return ReportInputTypes.DrivenRange;
			}

			return ReportInputTypes.None;
		}

		/// <summary>
		/// Finds out if the calling object is driven by an XL3SetProperty function
		/// </summary>
		/// <param name="ObjectType">The parent type of the calling object</param>
		/// <param name="ObjectID">The ID of the object that may be in the A,B,C properties.</param>
		private bool HasXL3SetProperty(string ObjectType, string ObjectID)
		{
			foreach (Worksheet ws in Book.Worksheets)
			{
				// Every worksheet is cast to WebSheet. A sheet of another type makes this throw
				// InvalidCastException.
				foreach (Function func in ((WebSheet)ws).Functions)
				{
					if (func is XL3SetPropertyFunction swf)
					{
						// The object type must match exactly, including case. The object ID is
						// compared case-insensitively using the current culture, so "Sales" and
						// "SALES" count as the same object.
						if ((swf.ObjectType == ObjectType) && string.Equals(swf.ObjectID, ObjectID, System.StringComparison.CurrentCultureIgnoreCase))
						{
							// Returns on the first match. The number of matching functions does
							// not matter.
							return true;
						}
					}
				}
			}
			return false;
		}

		#endregion

		#region Gather Inputs Functions

		/// <summary>
		/// Iterates through all objects in the report and gathers input changes.
		/// </summary>
		protected void GatherIndependentInputs()
		{
			// A link click that carries both cells and values writes into the sheet. Recalculating
			// first means the pagers below read the updated values.
			if (this.Book.LastActionInfo.XL3LinkClickInfo != null &&
			    this.Book.LastActionInfo.XL3LinkClickInfo.Link.Cells.Length > 0 &&
			    this.Book.LastActionInfo.XL3LinkClickInfo.Link.Values.Length > 0)
			{
				this.Calculate();
			}

			// Pagers.
			foreach (Worksheet ws in this.Book.Worksheets)
			{
				foreach (Pager pager in ws.Pagers)
				{
					GatherInputs(pager);
				}
			}
		}

		/// <summary>
		/// Iterates all IPivotable objects in the Database.
		/// </summary>
		/// <param name="db">Database containing IPivotable objects</param>
		protected void GatherInputs(Database db)
		{
			// The database refresh is wrapped as a callback so that both the custom query path and
			// the range path trigger the same update.
			Action onUpdate = () => this.RefreshAllObjects(db);

			if (db.HasCustomQueryText && db.DataSource is ITableQuery tq &&
			    tq.SupportsCustomQueryText)
			{
				// A custom query taken from a range is recalculated before its Value is read.
				// Without this, the comparison below would see the previous text.
				if (db.CustomQueryText is StringRangeVariable)
				{
					this.CalculateIfRequired(new DependentItem(), ReportInputTypes.DrivenRange);
				}

				string customQuery = db.CustomQueryText.Value;
				// On the first pass there is no stored entry, so the objects are always refreshed
				// once. After that, a refresh happens only when the query text differs from the
				// stored one.
				if (!this.Book.CustomQueryStatements.TryGetValue(db, out string previousQuery) ||
				    customQuery != previousQuery)
				{
					// The new text is stored before the refresh runs, so a repeated request with
					// the same text does not refresh again.
					this.Book.CustomQueryStatements[db] = customQuery;
					onUpdate();
				}
			}
			else
			{
				ReportInputTypes inputType = this.HasInputs(db);
				if (inputType != ReportInputTypes.None)
				{
					if (db.DataSource is ITableQuery)
					{
						this.GatherInputs(new DependentItem(), inputType, null, (ITableQuery)db.DataSource, onUpdate);
					}
					else if (db.DataSource is Range)
					{
						// For a range data source, recalculation runs before onUpdate so that the
						// refresh reads current cell values.
						this.CalculateIfRequired(new DependentItem(), ReportInputTypes.DrivenRange);
						onUpdate();
					}
				}
			}
		}

		/// <summary>
		/// Refresh all objects which use a given database
		/// </summary>
		/// <param name="db">The database.</param>
		protected void RefreshAllObjects(Database db)
		{
			IEnumerable<int> changedConnectionIds = this.Book.FindConnectionsForDatabase(db).Select(c => c.Id);
			this.Book.RefreshConnectionObjects(changedConnectionIds);
			// Formulae are marked dirty after the connections refresh, so cells that read the
			// refreshed objects recompute.
			this.Book.DirtyFormulae();
		}

		/// <summary>
		/// Gather changes inputs eg custom mdx.
		/// </summary>
		/// <param name="grd">Grid inputs</param>
		/// <param name="sheet">The worksheet.</param>
		/// <param name="item">The DependentItem.</param>
		protected void GatherInputs(Grid grd, Worksheet sheet, DependentItem item)
		{
			if (grd.HasCustomMdx)
			{
				// A custom MDX that is literal text is never re-evaluated. Only formula and XL3
				// parameter MDX can change between requests.
				if (grd.CustomMdxIsFormula || grd.CustomMdxIsXL3Parm)
				{
					// Recalculation has to come before EvaluateValue/GetFinalMDX, or the MDX would
					// be built from stale cell values.
					this.CalculateIfRequired(item, ReportInputTypes.DrivenRange);

					string customMDX;
					if(grd.CustomMdxIsFormula)
					{
						customMDX = sheet.EvaluateValue(grd.GetCustomMdxFixedForEvaluation()) as string;
					}
					else
					{ // It's an Xl3Parm.
						customMDX = grd.GetFinalMDX(sheet);
					}

					if (!this.Book.CustomQueryStatements.TryGetValue(grd, out string previousQuery) ||
					    customMDX != previousQuery)
					{
						// The override is set before RefreshGrid so the refresh runs the new MDX.
						grd.Report.MdxOverride = customMDX;
						this.Book.CustomQueryStatements[grd] = customMDX;
						this.Book.RefreshGrid(grd, true, false);
					}
				}
			}
			else
			{
				ReportInputTypes inputType = this.HasInputs(grd);
				if (inputType != ReportInputTypes.None)
				{
					// Grids look for drivers on the page, row and column axes only.
					Axes[] axes = { Axes.Pages, Axes.Rows, Axes.Columns };
					this.GatherInputs(grd, item, inputType, () => this.Book.GridChanged(grd), axes);
				}
			}
		}

		/// <summary>
		/// Gather changes in a Table.
		/// </summary>
		/// <param name="tbl">Table with changes.</param>
		/// <param name="sheet">Sheet containing the table.</param>
		/// <param name="item">The DependentItem.</param>
		protected void GatherInputs(Table tbl, Worksheet sheet, DependentItem item)
		{
			if (tbl.Query.SupportsCustomQueryText && tbl.HasCustomQueryText)
			{
				if (tbl.CustomQueryText is StringRangeVariable)
				{
					this.CalculateIfRequired(item, ReportInputTypes.DrivenRange);
				}

				string customQuery = tbl.CustomQueryText.Value;
				if (!this.Book.CustomQueryStatements.TryGetValue(tbl, out string previousQuery) ||
				    customQuery != previousQuery)
				{
					tbl.Query.SetCustomQueryText(customQuery);
					this.Book.CustomQueryStatements[tbl] = customQuery;
					this.Book.RefreshTable(tbl, true, false);
				}
			}
			else
			{
				// Without a custom query, any earlier custom text is cleared so the table falls
				// back to its own query.
				if (tbl.Query.SupportsCustomQueryText)
				{
					tbl.Query.SetCustomQueryText(null);
				}

				ReportInputTypes inputType = this.HasInputs(tbl);
				if (inputType != ReportInputTypes.None)
				{
					this.GatherInputs(item, inputType, tbl, tbl.Query, () => this.Book.TableChanged(tbl));

					// The template's report objects and variables are checked only when the table
					// already has inputs. A table with no inputs skips them even if it has a
					// template.
					if (tbl.HasBusinessTableTemplate)
					{
						if (tbl.Report != null)
						{
							IEnumerable<object> reportObjects = tbl.BusinessTableTemplate.GetReportObjects();
							this.GatherInputs(tbl, tbl.Report, item, inputType, () => this.Book.TableChanged(tbl), reportObjects);
						}

						// Template variables are compared even when the table has no Report.
						var varComparer = new VariableComparer(this.Book, tbl, () => this.Book.TableChanged(tbl));
						varComparer.CheckForChange(tbl.GetBusinessTableTemplateVariables());
					}
				}
			}
		}

		/// <summary>
		/// Gather changes in a Query Generator.
		/// </summary>
		/// <param name="gen">Query Generator with changes.</param>
		/// <param name="sheet">Sheet containing the table.</param>
		/// <param name="item">The DependentItem.</param>
		protected void GatherInputs(QueryGenerator gen, Worksheet sheet, DependentItem item)
		{
			ReportInputTypes inputType = this.HasInputs(gen);
			if (inputType != ReportInputTypes.None)
			{
				Axes[] axes = { Axes.Pages, Axes.Rows, Axes.Columns };
				this.GatherInputs(gen, item, inputType, () => this.Book.QueryGeneratorChanged(gen), axes);
			}
		}

		/// <summary>
		/// Gather changes in a Freestyle Report.
		/// </summary>
		/// <param name="freeRep">Freestyle report with changes.</param>
		/// <param name="sheet">Sheet containing the Freestyle Report.</param>
		/// <param name="item">The DependentItem.</param>
		protected void GatherInputs(FreestyleReport freeRep, Worksheet sheet, DependentItem item)
		{
			ReportInputTypes inputType = this.HasInputs(freeRep);
			if (inputType != ReportInputTypes.None)
			{
				this.GatherInputs(freeRep, item, inputType, () => this.Book.FreestyleReportChanged(freeRep));
			}
		}

		/// <summary>
		/// Gather inputs for a Default (relational) query
		/// </summary>
		/// <param name="item">A item that may be the one that is changing the input</param>
		/// <param name="inputType">Whether there are inputs, or just set property...</param>
		/// <param name="obj">The object with the datasource...</param>
		/// <param name="query">The SQL query</param>
		/// <param name="OnUpdate">a function describing how to update model objects when the input changes.</param>
		private void GatherInputs(DependentItem item, ReportInputTypes inputType, IRangeDrivenObject obj, ITableQuery query, Action OnUpdate)
		{
			// This dispatches on the concrete query type. A query of an unlisted type is silently
			// ignored.
			if (query is Report rep)
			{ // This is the same a GatherInputs for reports!
				Axes[] axes = { Axes.Pages, Axes.Rows, Axes.Columns };
				this.GatherInputs(obj, rep, item, inputType, OnUpdate, axes);
			}
			else if (query is TabularReport trep)
			{ // This is the same a GatherInputs for reports!
				this.GatherInputs(obj, trep, item, inputType, OnUpdate);
			}
			else if (query is SqlQuery sqlq)
			{
				this.GatherInputs(obj, sqlq, item, inputType, OnUpdate);
			}
			else if (query is ODataQuery odataq)
			{
				this.GatherInputs(obj, odataq, item, inputType, OnUpdate);
			}
			else if (query is RestQuery restq)
			{ 
				this.GatherInputs(obj, restq, item, inputType, OnUpdate);
			}
			else if (query is JoinedQuery joinq)
			{
				// Each query in the join is gathered recursively with the same callback, so nested
				// joins are handled too.
				foreach (JoinedQuery.QueryWithJoin qwj in joinq.Queries)
				{
					this.GatherInputs(item, inputType, obj, qwj.Query, OnUpdate);
				}
			}
			else if (query is RangeTable rt)
			{ // same as TabularReport...
				this.GatherInputs(obj, rt, item, inputType, OnUpdate);
			}
		}

		/// <summary>
		/// Gather changes to SmallMultiple mapping ranges.
		/// </summary>
		/// <param name="smallmult">SmallMultiple with changes.</param>
		/// <param name="item">The DependentItem.</param>
		protected void GatherInputs(SmallMultipleChart smallmult, DependentItem item)
		{
			ReportInputTypes inputType = this.HasInputs(smallmult);
			if (inputType == ReportInputTypes.None)
			{
				return;
			}

			if (smallmult.DataSourceType == DataSourceTypes.Cube)
			{
				Axes[] axes = { Axes.Pages, Axes.Rows, Axes.Columns, Axes.Sections, Axes.Chapters };
				this.GatherInputs(smallmult, item, inputType, () => this.Book.SmallMultipleChartChanged(smallmult), axes);
			}
			else if (smallmult.DataSourceType == DataSourceTypes.TableQuery)
			{
				this.GatherInputs(item, inputType, smallmult, smallmult.Query, () => this.Book.SmallMultipleChartChanged(smallmult));
			}
			else if (smallmult.DataSourceType == DataSourceTypes.Range)
			{
				// Range sources have no query to compare, so the chart is always marked changed.
				this.Book.SmallMultipleChartChanged(smallmult);
			}

			// Mapping ranges are checked after the data source in every case, and their callback
			// marks the chart changed.
			GatherSmallMultipleInputsIterator iter = new GatherSmallMultipleInputsIterator(this.Book, smallmult, () => this.Book.SmallMultipleChartChanged(smallmult));
			iter.FindObjects();
		}

		/// <summary>
		/// Gather changes to Business Chart mapping ranges.
		/// </summary>
		/// <param name="buschart">Business Chart with changes.</param>
		protected void GatherInputs(BusinessChart buschart)
		{
			ReportInputTypes inputType = this.HasInputs(buschart);
			if (inputType == ReportInputTypes.None)
			{
				return;
			}

			if (buschart.DataSourceType == DataSourceTypes.Cube)
			{
				// Talmevio business charts never get this far, because HasInputs throws first.
				throw new NotImplementedException();
			}
			else if (buschart.DataSourceType == DataSourceTypes.TableQuery)
			{
				DependentItem item = null;
				this.GatherInputs(item, inputType, buschart, buschart.Query, () => this.Book.BusinessChartChanged(buschart));
			}
			else if (buschart.DataSourceType == DataSourceTypes.Range)
			{
				this.Book.BusinessChartChanged(buschart);
			}
		}

		/// <summary>
		/// Gather changes to Treemap mapping ranges.
		/// </summary>
		/// <param name="tree">Treemap with changes.</param>
		protected void GatherInputs(TalmeVio.Web.Mvc.Model.Treemap tree)
		{
			// The cast selects the TalmeVio.Model.Treemap overload of HasInputs.
			ReportInputTypes inputType = this.HasInputs((TalmeVio.Model.Treemap)tree);
			if (inputType == ReportInputTypes.None)
			{
				return;
			}

			if (tree.DataSourceType == DataSourceTypes.Cube)
			{
				Axes[] axes = { Axes.Pages, Axes.Rows, Axes.Columns, Axes.Sections };
				DependentItem item = null;
				this.GatherInputs(tree, item, inputType, () => this.Book.TreemapChanged(tree), axes);
			}
			else if (tree.DataSourceType == DataSourceTypes.TableQuery)
			{
				DependentItem item = null;
				this.GatherInputs(item, inputType, tree, tree.Query, () => this.Book.TreemapChanged(tree));
			}
			else if (tree.DataSourceType == DataSourceTypes.Range)
			{
				this.Book.TreemapChanged(tree);
			}
		}

		/// <summary>
		/// Gather changes to Repeater mapping ranges.
		/// </summary>
		/// <param name="repeater">Repeater with changes.</param>
		protected void GatherInputs(WebRepeater repeater)
		{
			foreach (Repeater.DataSource ds in repeater.DataSources)
			{
				this.GatherInputs(repeater, ds);
			}
		}

		/// <summary>
		/// Gather changes to Repeater mapping ranges.
		/// </summary>
		/// <param name="repeater">Containing repeater</param>
		/// <param name="ds">The datasource for the Repeater - each OLAP report is held separately.</param>
		protected void GatherInputs(WebRepeater repeater, Repeater.DataSource ds)
		{
			if (ds.Query.SupportsCustomQueryText && ds.HasCustomQueryText)
			{
				if (ds.CustomQueryText is StringRangeVariable)
				{
					// No DependentItem is available for repeaters, so null is passed.
					this.CalculateIfRequired(null, ReportInputTypes.DrivenRange);
				}

				string customQuery = ds.CustomQueryText.Value;
				// Stored text is keyed by the repeater, not by the data source.
				if (!this.Book.CustomQueryStatements.TryGetValue(repeater, out string previousQuery) ||
				    customQuery != previousQuery)
				{
					ds.Query.SetCustomQueryText(customQuery);
					this.Book.CustomQueryStatements[repeater] = customQuery;
					this.Book.RefreshRepeater(repeater);
				}
			}
			else
			{
				ReportInputTypes inputType = this.HasInputs(repeater, ds);
				if (inputType == ReportInputTypes.None)
				{
					return;
				}

				if (ds.DataSourceType == DataSourceTypes.Cube)
				{
					Axes[] axes = { Axes.Rows, Axes.Columns };
					this.GatherInputs(ds, null, inputType, () => this.Book.RepeaterChanged(repeater), axes);
				}
				else if (ds.DataSourceType == DataSourceTypes.TableQuery)
				{
					DependentItem item = null;
					this.GatherInputs(item, inputType, ds, ds.Query, () => this.Book.RepeaterChanged(repeater));
				}
				else if (ds.DataSourceType == DataSourceTypes.Range)
				{
					this.Book.RepeaterChanged(repeater);
				}
			}
		}

		/// <summary>
		/// Gather inputs for a slicer
		/// </summary>
		/// <param name="slicer">Dimension Slicer</param>
		/// <param name="item">The dependent item</param>
		protected void GatherInputs(DimensionSlicer slicer, DependentItem item)
		{
			ReportInputTypes inputType = this.HasInputs(slicer);
			if (inputType == ReportInputTypes.None)
			{
				return;
			}

			// With custom query text present, the custom query path is taken even when inputType
			// is only SetProperty, and it recalculates with that type.
			if (slicer.HasCustomQueryText)
			{
				this.CalculateIfRequired(item, inputType);
				string customQuery = slicer.CustomQueryText.Value;
				if (!this.Book.CustomQueryStatements.TryGetValue(slicer, out string previousQuery) ||
				    customQuery != previousQuery)
				{
					this.Book.CustomQueryStatements[slicer] = customQuery;
					this.Book.DimensionSlicerChanged(slicer);
				}
			}
			else
			{
				if (slicer.DataSourceType == DataSourceTypes.Cube)
				{
					Axes[] axes = { Axes.Rows, Axes.Columns };
					this.GatherInputs(slicer, item, inputType, () => this.Book.DimensionSlicerChanged(slicer), axes);
				}
				else if (slicer.DataSourceType == DataSourceTypes.TableQuery)
				{
					this.GatherInputs(item, inputType, slicer, slicer.Query, () => this.Book.DimensionSlicerChanged(slicer));
				}
				else
				{
					// This covers Range sources. Tabular sources have already returned, because
					// their inputType is None.
					this.CalculateIfRequired(item, inputType);
					this.Book.DimensionSlicerChanged(slicer);
				}
			}
		}

		/// <summary>
		/// Gather changes to Pager mapping ranges.
		/// </summary>
		/// <param name="p">Pager with changes.</param>
		private void GatherInputs(Pager p)
		{
			ReportInputTypes inputType = this.HasInputs(p);
			if (inputType == ReportInputTypes.None)
			{
				return;
			}

			// A pager change refreshes the report it pages rather than the pager itself.
			this.GatherInputs(p, inputType, () => this.Book.RefreshReportFromPaging(p));
		}

		/// <summary>
		/// Gather changes to Power BI Object mapping ranges.
		/// </summary>
		/// <param name="dispObj">Power BI Object with changes.</param>
		protected void GatherInputs(DisplayObject dispObj)
		{
			ReportInputTypes inputType = this.HasInputs(dispObj);
			if (inputType == ReportInputTypes.None)
			{
				return;
			}

			// HasInputs(DisplayObject) can only report DrivenRange, so this is the only case that
			// needs handling.
			if (inputType.HasFlag(ReportInputTypes.DrivenRange))
			{
				// Recalculate before comparing, so each filter's variable reports its current
				// value.
				this.CalculateIfRequired(null, ReportInputTypes.DrivenRange);

				var varComparer = new VariableComparer(this.Book, dispObj, () => this.Book.PowerBIChanged(dispObj));

				foreach (Filter f in dispObj.Filters)
				{
					// Each filter is compared separately, and the comparer calls PowerBIChanged
					// when a value differs.
					varComparer.CheckForChange(f.Value);
				}
			}
		}
		#endregion
	}
}
