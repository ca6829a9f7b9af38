/*
 * Builds display captions for report named ranges, table named ranges, workbook objects and view
 * models, mostly from localized text resources. The named-range overloads switch on the range type
 * and append axis, hierarchy or column details read from the range's options through
 * TryGetVariableValue. That helper yields the type's default when a range-backed variable points
 * at an invalid range. The object overload tests runtime types in a fixed order. Viewport wrappers
 * join their own caption to that of the inner viewport. Floating objects fall back to a resource
 * format filled with the top-left cell address of the matching control, found in the workbook
 * resolved through ServiceProvider.
 */
using System;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Wpf.Convertors;
using System.Globalization;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using static TalmeVio.Model.Grid;
using TalmeVio.Model.PowerBI;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using PagedViewport = TalmeVio.Model.PagedViewport;
using Viewport = TalmeVio.Model.Viewport;
using ViewportWithTrigger = TalmeVio.Model.ViewportWithTrigger;
using Map = TalmeVio.Model.Map;
using Dashboard = TalmeVio.Model.PowerBI.Dashboard;
using Report = TalmeVio.Model.PowerBI.Report;

namespace TalmeVio.Excel.UserInterface.Wpf
{
	public class CaptionProvider : View.ICaptionProvider
	{
		/// <summary>
		/// The caption is a localized type text; axis and hierarchy ranges add a detail after " -
		/// ". Types not listed throw NotImplementedException.
		/// </summary>
		public string GetCaption(LinkedNamedRange<NamedRangeTypes> nr, DataEngine de, Connection conn)
		{
			string caption;

			switch (nr.Type)
			{
				case NamedRangeTypes.MembersDataAndLabels:
					caption = TextResources.GetString("rdMembersDataAndLabels");
					break;
				case NamedRangeTypes.MembersAndData:
					caption = TextResources.GetString("rdMembersAndData");
					break;
				case NamedRangeTypes.Data:
					caption = TextResources.GetString("rdData");
					break;
				case NamedRangeTypes.LastDataCell:
					caption = TextResources.GetString("rdLastDataCell");
					break;
				case NamedRangeTypes.AxisMembers:
				{
					// An invalid range makes the value 0 before the cast to Axes. Any value other
					// than Axes.Columns gives the rows text.
					Axes axis = (Axes)TryGetVariableValue((IVariable<int>)nr.Options["axis"]);
					caption = TextResources.GetString("Members") + " - " + TextResources.GetString(axis == Axes.Columns ? "repColumns" : "repRows");
				}
				break;
				case NamedRangeTypes.HierarchyMembers:
				{
					string hierUniqueName = TryGetVariableValue((IVariable<string>)nr.Options["hierarchy"]);
					string hierCaption;
					try
					{
						// A failed lookup is logged and the unique name stands in for the caption,
						// so the caption can still be built.
						hierCaption = de.GetHierProp(conn, hierUniqueName, "HIERARCHY_CAPTION");
					}
					catch(Exception ex)
					{
						ServiceProvider.Current.GetInstance<TalmeVioLogger>().Error(ex, "Error retrieving hierarchy {hier}.", hierUniqueName);
						hierCaption = hierUniqueName;
					}

					caption = TextResources.GetString("Members") + " - " + hierCaption;
				}
				break;
				case NamedRangeTypes.TupleMembersAndData:
					caption = TextResources.GetString("Slice") + " - " + TextResources.GetString("rdTupleMembersAndData");
					break;
				case NamedRangeTypes.TupleMembers:
					caption = TextResources.GetString("Slice") + " - " + TextResources.GetString("rdTupleMembers");
					break;
				case NamedRangeTypes.TupleData:
					caption = TextResources.GetString("Slice") + " - " + TextResources.GetString("rdTupleData");
					break;
				default:
					throw new NotImplementedException();
			}

			return caption;
		}

		/// <summary>
		/// Column-based range types append the column's caption, resolved by GetColumnCaption from
		/// the "column" option.
		/// </summary>
		public string GetCaption(LinkedNamedRange<TalmeVio.Model.Table.NamedRangeTypes> nr, DataEngine de, Connection conn, TalmeVio.Model.Table tbl)
		{
			string caption = "";

			switch(nr.Type)
			{
			case TalmeVio.Model.Table.NamedRangeTypes.TableHeaderAndData:
				caption = TextResources.GetString("rdHeadersAndData");
				break;
			case TalmeVio.Model.Table.NamedRangeTypes.TableHeader:
				caption = TextResources.GetString("rdHeaders");
				break;
			case TalmeVio.Model.Table.NamedRangeTypes.TableData:
				caption = TextResources.GetString("rdData");
				break;
			case TalmeVio.Model.Table.NamedRangeTypes.LastDataCell:
				caption = TextResources.GetString("rdLastDataCell");
				break;
			case TalmeVio.Model.Table.NamedRangeTypes.ColumnHeaderAndData:
				caption = TextResources.GetString("rdHeadersAndData") + " - " +
					GetColumnCaption(tbl, TryGetVariableValue((IVariable<string>)nr.Options["column"]));
				break;
			case TalmeVio.Model.Table.NamedRangeTypes.ColumnHeader:
				caption = TextResources.GetString("rdHeaders") + " - " +
					GetColumnCaption(tbl, TryGetVariableValue((IVariable<string>)nr.Options["column"]));
				break;
			case TalmeVio.Model.Table.NamedRangeTypes.ColumnData:
				caption = TextResources.GetString("rdData") + " - " +
					GetColumnCaption(tbl, TryGetVariableValue((IVariable<string>)nr.Options["column"]));
				break;
			default:
				throw new NotImplementedException();
			}
			return caption;
		}

		/// <summary>
		/// A column id that parses as a Guid is looked up among the table's client calculations and
		/// shown by its title. Any other id, or a Guid whose entry is null, is returned unchanged;
		/// for example "Sales" gives "Sales".
		/// </summary>
		private string GetColumnCaption(TalmeVio.Model.Table tbl, string columnId)
		{
			Guid guid;

			if(Guid.TryParse(columnId, out guid))
			{
				TalmeVio.Model.Table.ClientCalculation cc = tbl.ClientCalculations[guid];
				if (cc != null!)
				{
					return cc.Title;
				}
			}
			return columnId;
		}

		/// <summary>
		/// A range-backed variable whose range is no longer valid gives default(T), null for
		/// strings and 0 for ints, without reading Value. Every other variable returns Value
		/// directly.
		/// </summary>
		private static T TryGetVariableValue<T>(IVariable<T> v)
		{
			if(v is IRangeVariable && !((IRangeVariable)v).Range.IsValid)
			{
				return default(T);
			}
			else
			{
				return v.Value;
			}
		}

		/// <summary>
		/// The first matching type check wins, so the order of the checks matters. A null item
		/// returns null, and an item of an unlisted type returns its ToString text.
		/// </summary>
		public string GetCaption(IGuidObject item)
		{
			if(item is Viewport vp)
			{
				return GetViewportCaption(vp);
			}
			else if(item is PagedViewport pvp)
			{
				return GetPagedViewportCaption(pvp);
			}
			else if(item is ViewportWithTrigger popup)
			{
				return GetPopupViewportCaption(popup);
			}
			else if(item is DashboardLabel dlbl)
			{
				return dlbl.Caption;
			}
			else if(item is DimensionSlicerList dsl)
			{
				// Slicer lists pass no override name, so their caption always comes from the
				// format string with the control's address.
				return GetObjectCaption(dsl, "SlicerListCaptionFormat");
			}
			else if(item is Map map)
			{
				return GetObjectCaption(map, "MapCaptionFormat", map.Name);
			}
			else if(item is Pager pgr)
			{
				return GetObjectCaption(pgr, "PagerCaptionFormat", pgr.Name);
			}
			else if(item is Repeater rpt)
			{
				return GetObjectCaption(rpt, "RepeaterCaptionFormat", rpt.Caption);
			}
			else if(item is CommentFrame cmt)
			{
				return GetObjectCaption(cmt,"CommentFrameCaptionFormat", cmt.Title);
			}
			else if (item is DisplayObject dispObj)
			{
				return GetPowerBiDisplayObjectCaption(dispObj);
			}
			else if (item is ILinkedReport linkedReport)
			{
				return linkedReport.GetCaption(ServiceProvider.Current.GetInstance<Excel.Model.Workbook>());
			}
			else if (item is FreestyleReport freeRep)
			{
				return GetFreestyleReportCaption(freeRep); 
			}
			else if(item != null!)
			{
				return item.ToString();
			}

			return null!;
		}

		private string GetFreestyleReportCaption(FreestyleReport freeRep)
		{
			// Show the origin range
			string? address = freeRep.DataOrigin?.GetAddress();

			// With no data origin the address is null, and string.Format puts an empty string in
			// its place.
			return string.Format(TextResources.GetString("FreestyleCaptionFormat"), address);
		}

		/// <summary>
		/// A non-empty overrideName is returned as is. Otherwise the floating user control with the
		/// same Guid as obj is looked up in the current workbook, and its top-left cell address
		/// fills the resource format. If no control or cell is found, null goes into the format and
		/// shows as empty.
		/// </summary>
		private string GetObjectCaption(IGuidObject obj, string captionFormatString, string overrideName = null!)
		{
			if(!string.IsNullOrEmpty(overrideName))
			{
				return overrideName;
			}
			else
			{
				TalmeVio.ViewModel.Interfaces.IFloatingUserControl floater = ServiceProvider.Current.GetInstance<Excel.Model.Workbook>().GetOleObject<TalmeVio.ViewModel.Interfaces.IFloatingUserControl>(s => s.Guid == obj.Guid);

				return string.Format(TextResources.GetString(captionFormatString), floater?.TopLeftCell?.GetAddress(true, true, true));
			}
		}

		private string GetPowerBiDisplayObjectCaption(DisplayObject pbi)
		{
			// For display objects other than dashboards, reports and tiles, this literal text is
			// passed on as the resource key.
			string caption = "Object at {0}";

			if (pbi is Dashboard)
			{
				caption = "PowerBIDashboardCaptionFormat";
			}
			else if (pbi is Report)
			{
				caption = "PowerBIReportCaptionFormat";
			}
			else if (pbi is Tile)
			{
				caption = "PowerBITileCaptionFormat";
			}

			return GetObjectCaption(pbi, caption, pbi.Name);
		}

		private string GetPopupViewportCaption(ViewportWithTrigger viewport)
		{
			// The popup's title value comes first, with the "popupViewPort" text as fallback,
			// followed by the inner viewport's caption.
			return GetWrappedViewportCaption(viewport.Title?.Value, "popupViewPort", viewport.Viewport);
		}

		private string GetPagedViewportCaption(PagedViewport viewport)
		{
			return GetWrappedViewportCaption(viewport.Name, "pagedViewPort", viewport.ActiveViewport);
		}

		/// <summary>
		/// Example: an empty container name, "pagedViewPort" and an inner viewport named "Sales"
		/// give the paged text followed by " - Sales". With no inner viewport, only the container
		/// part remains.
		/// </summary>
		private string GetWrappedViewportCaption(string containerName, string typeResource, Viewport containedViewport)
		{
			string caption = containerName;
			if (string.IsNullOrEmpty(caption))
			{
				caption = TextResources.GetString(typeResource);
			}
			if (containedViewport != null!)
			{
				caption += " - " + GetViewportCaption(containedViewport);
			}

			return caption;
		}

		/// <summary>
		/// Priority order: an explicit name, then the caption of the floating object, then the
		/// range caption, else "". For floating types other than the two listed, floater stays null
		/// and the raw FloatingObjectID is shown.
		/// </summary>
		private string GetViewportCaption(Viewport viewport)
		{
			if (!string.IsNullOrEmpty(viewport.Name))
			{
				return viewport.Name;
			}
			else if (viewport.Type == Viewport.Types.FloatingObject)
			{
				ILinkedReport? floater = null;

				switch (viewport.FloatingObjectType)
				{
				case FloatingObjectTypes.SmallMultipleChart:
					floater = ServiceProvider.Current.GetInstance<Excel.Model.Workbook>()?.FindSmallMultipleChart(new Guid(viewport.FloatingObjectID));
					break;
				case FloatingObjectTypes.Treemap:
					floater = ServiceProvider.Current.GetInstance<Excel.Model.Workbook>()?.FindTreemap(new Guid(viewport.FloatingObjectID));
					break;
				}

				return floater?.GetCaption(ServiceProvider.Current.GetInstance<Excel.Model.Workbook>()) ?? viewport.FloatingObjectID;
			}
			else if (viewport.Range != null! && viewport.Range.IsValid)
			{
				// A named range with a non-empty name shows that name; any other range shows its
				// address with all three flags set.
				string rangeOrName = viewport.Range is NamedRange && !viewport.Range.Name.IsNullOrEmpty() ? viewport.Range.Name : viewport.Range.GetAddress(true, true, true);
				return string.Format(TextResources.GetString("viewportCaption"), rangeOrName);
			}

			return "";
		}

        public string GetCaption(object vm)
        {
            if(vm is ConnectionTypeViewModel connType)
            {
                // The connection kind's name is its resource key; a kind without a text shows its name.
                string name = connType.Type?.ToString();
                string text = TextResources.GetString(name);
                return string.IsNullOrEmpty(text) ? name : text;
            }
            else if(vm is ListItemViewModelBase listItem)
            {
                return listItem.Caption;
            }
            else
            {
                return vm.ToString();
            }
		}
	}
}
