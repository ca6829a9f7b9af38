/*
 * Builds a MemberSelection from a dynamic JSON selection object. The type and offsets are read
 * first, with offsets defaulting to a constant zero. Then the item's properties pick the source:
 * an in-cell chart member, a KPI part, a dashboard control with its driving reports, a literal
 * list of strings, or, failing all these, GetMemberSelection.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Sql;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel;

namespace TalmeVio.ViewModel.VueControllers
{
	public partial class HierarchyVueController : VueController
	{
		// Convert JSON into member selection
		private MemberSelection GetMemberSelectionFromJson(dynamic sel, Workbook book, Connection conn, Report report, Dimension h)
		{
			var selType = (MemberSelectionType)(int)sel.type;

			// Offsets are replaced only when the JSON supplies them; offset2 reaches only the
			// fallback branch.
			IVariable<int> offset = new IntVariable(0);
			if (sel.offset != null)
				offset = GetRangeVariableFromJson<IVariable<int>>(sel.offset);

			IVariable<int> offset2 = new IntVariable(0);
			if (sel.offset2 != null)
				offset2 = GetRangeVariableFromJson<IVariable<int>>(sel.offset2);

			var item = (OlapObjectType)sel.item.type;
			MemberSelection r = null;
			// The first matching property wins, so an item marked as an in-cell chart ignores any
			// kpiPart, dashboard or list it also carries.
			if (sel.item.isInCellChart != null && (bool)sel.item.isInCellChart)
			{
				var ctrl = new ReportController(DataEngine, report);
				r = new MemberSelection((ctrl.FindMicroChartMember((string)sel.item.uniqueName)));
			}
			else if (sel.item.kpiPart != null)
			{
				var kpi = DataEngine.InitKpi(conn, (string)sel.item.uniqueName);
				kpi.Part = (KpiParts)sel.item.kpiPart;
				r = new MemberSelection(kpi);
			}
			else if (sel.item.dashboard != null)
			{
				var dashboardGuid = new Guid((string)sel.item.dashboard.guid);
				var dashboard = book.FindDashboard(dashboardGuid);
				// If the dashboard or its control item is not found, r stays null and null is
				// returned.
				if (dashboard != null)
				{
					var ctrlGuid = new Guid((string)sel.item.dashboard.ctrl);
					var ctrlItem = dashboard.Items.FirstOrDefault(i => i.Guid == ctrlGuid);
					if (ctrlItem != null)
					{
						var si = new DashboardSelectionItem(book, dashboard, ctrlItem);
						foreach (string driver in sel.item.dashboard.drivingReports)
						{
							var driverGuid = new Guid(driver);

							// An item matches a driver when it is a slicer list holding a slicer
							// with that Guid, or when its linked report has that Guid; if nothing
							// matches, Find yields null and that null is passed on.
							var driverItem = dashboard.Items.Find(i =>
							                                      {
								                                      switch (i.ContainedObject)
								                                      {
									                                      case DimensionSlicerList list:
										                                      foreach (var slicer in list.Slicers)
										                                      {
											                                      if (slicer.Slicer.Guid == driverGuid)
												                                      return true;
										                                      }

										                                      break;
								                                      }

								                                      return i.LinkedReport?.Guid == driverGuid;
							                                      });
							si.AddDrivingControl(driverItem);
						}

						r = new MemberSelection(si, selType, offset);
					}
				}
			}
			else if (sel.item.list != null)
			{
				var selectionItem = new ListSelectionItem();

				foreach (var i in sel.item.list)
				{
					string s = i;
					selectionItem.Items.Add(s);
				}

				string caption = sel.item.caption;
				if (!string.IsNullOrEmpty(caption))
				{
					selectionItem.CaptionOverride = sel.item.caption;
				}

				// List selections are always Range with offset 0, whatever selType and the parsed
				// offsets say.
				r = new MemberSelection(selectionItem, MemberSelectionType.Range, 0);
			}
			else
			{
				r = GetMemberSelection(book, conn, sel.item, item, selType, offset, offset2, h);
			}

			return r;
		}
	}
}
