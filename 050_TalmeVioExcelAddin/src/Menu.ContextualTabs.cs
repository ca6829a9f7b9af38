/*
 * Builds the Office custom UI XML for the add-in's contextual ribbon tabs (small multiple chart,
 * grid, table, freeform report and cube builder) as LINQ to XML elements, and drives the live
 * ribbon object to activate or refresh those tabs. Each Get...RibbonXML method creates a tab with
 * CreateTab, fills it with groups from CreateGroup and the shared Add* helpers, and returns it.
 * All but the small multiple tab return null instead when user settings rule the tab out. Building
 * the small multiple tab also records control ids in _dynamicSmallMultipleRibbonItems, which
 * UpdateSmallMultipleRibbon later invalidates one by one. RibbonLoaded stores the ribbon in
 * m_oRibbon, and the Activate and Invalidate methods do nothing while that field is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using ExcelDna.Integration.CustomUI;
using TalmeVio.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using IRibbonUI = ExcelDna.Integration.CustomUI.IRibbonUI;

// ReSharper disable once CheckNamespace
namespace TalmeVio.Excel.Addin
{
	public partial class Menu : IDisposable
	{
		/// <summary>
		/// Returns the small multiple tab unconditionally; unlike the grid, table, freeform and
		/// cube builder tabs, no user setting suppresses it here.
		/// </summary>
		public XElement GetSmallMultipleRibbonXML()
		{
			// Tab visibility is decided at run time by the ribbon calling back
			// "OnSmallMultipleRibbonVisible", not by leaving the tab out of the XML.
			XElement oTab = CreateTab(RibbonSmallMultipleTabId, TextResources.GetString("ribSM"), "OnSmallMultipleRibbonVisible");

			// Groups appear on the tab in this argument order. Each group getter also registers
			// its changeable control ids in _dynamicSmallMultipleRibbonItems as a side effect, so
			// this method must have run before UpdateSmallMultipleRibbon has anything besides the
			// tab to refresh.
			oTab.Add(GetSmallMultipleNavigateGroup(),
				GetSmallMultipleElementSelectGroup(),
				GetSmallMultipleFontGroup(),
				GetSmallMultipleAxisGroup(),
				GetSmallMultipleColorsGroup(),
				GetSmallMultipleStyleGroup());

			return oTab;
		}

		/// <summary>
		/// Forces the ribbon to re-query the callbacks of the small multiple tab and of every
		/// control id registered while the tab XML was built. It does not test m_oRibbon for null
		/// the way the Invalidate* methods below do, so it must only run after RibbonLoaded has
		/// stored the ribbon.
		/// </summary>
		internal void UpdateSmallMultipleRibbon()
		{
			m_oRibbon.InvalidateControl(RibbonSmallMultipleTabId);
			// Invalidate and update all known items
			foreach (string ribbonItem in _dynamicSmallMultipleRibbonItems)
			{
				m_oRibbon.InvalidateControl(ribbonItem);
			}
		}

		private XElement GetSmallMultipleElementSelectGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.SMC.ElementSelect", TextResources.GetString("mnugroupSMCElementSelect"));

			oGroup.Add(
				AddRibbonDropdown("mnuSMCElementSelect", null, false, true, false,
					new List<string> { "chartarea", "x0axis", "y0axis", "columnTitle", "rowTitle", "legend", "y1axis", "datalabel" }));
			// Registered so that UpdateSmallMultipleRibbon re-queries the dropdown's selection
			// callbacks when the selected chart changes.
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCElementSelect");

			return oGroup;
		}
		private XElement GetSmallMultipleNavigateGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.SMC.Navigate", TextResources.GetString("mnugroupSMCNavigate"));

			// Undo and redo are both registered below, because their enabled state depends on the
			// chart's history and must be re-read on each update.
			oGroup.Add(AddRibbonButton("mnuSMCUndo", "", "", true, true, false, true),
				AddRibbonButton("mnuSMCRedo", "", "", true, true, false, true));
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCUndo");
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCRedo");

			return oGroup;
		}

		private XElement GetSmallMultipleFontGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.SMC.Font", TextResources.GetString("mnugroupSMCFont"));

			// Family and size combo boxes share one box, and the style toggles and colour button
			// share a second box, so each set is laid out together inside the group.
			XElement oFontBox = AddRibbonBox("fontFamilyBox", true);
			oFontBox.Add(
				AddRibbonComboBox("mnuSMCFontFamily", "AAAAAAAAAAAA", false, true, false, GetFontFamilies()),
				AddRibbonComboBox("mnuSMCFontSize", "AAA", false, true, false, GetFontSizes()));

			XElement oFontStylesBox = AddRibbonBox("fontStylesBox", true);
			XElement colorFontButton = AddRibbonButton("mnuSMCColorFont", "", null, false, true, true, false);
			// The colour button keeps its image but hides its text. A bool XAttribute value is
			// written through XmlConvert as lowercase "false", which is the form the custom UI
			// schema accepts.
			colorFontButton.Add(new XAttribute("showLabel", false));
			oFontStylesBox.Add(
				AddRibbonToggleButton("mnuSMCBold", "", null, false, true, true, false, false, false),
				AddRibbonToggleButton("mnuSMCItalic", "", null, false, true, true, false, false, false),
				AddRibbonToggleButton("mnuSMCUnderline", "", null, false, true, true, false, false, false),
				colorFontButton);

			oGroup.Add(oFontBox, oFontStylesBox);
			// Every font control is registered so that its text or pressed state can follow the
			// formatting of the selected chart element.
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCFontFamily");
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCFontSize");
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCBold");
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCItalic");
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCUnderline");
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCColorFont");
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCElementSelect");

			return oGroup;
		}
		private XElement GetSmallMultipleAxisGroup()
		{
			// This group alone among the small multiple groups has its own getVisible callback, so
			// it can be hidden while the rest of the tab stays visible.
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.SMC.Axis", TextResources.GetString("mnugroupSMCAxis"), "GetSmallMultipleRibbonGroupVisible");

			oGroup.Add(
				AddRibbonDropdown("mnuSMCOrientation", null, false, true, false, 
					new List<string> { "orientationminus90", "orientationminus45", "orientation0", "orientation45", "orientation90" }),
				AddRibbonButton("mnuSMCSemanticAxis", null, null, true, true, true, true));
			// The group id itself is registered, not just its controls, so that an update also
			// re-runs the group's visibility callback.
			_dynamicSmallMultipleRibbonItems.Add("TalmeVio.Ribbon.SMC.Axis");
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCOrientation");
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCSemanticAxis");

			return oGroup;
		}
		private XElement GetSmallMultipleStyleGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.SMC.Style", TextResources.GetString("mnugroupSMCStyle"));

			oGroup.Add(
				AddRibbonButton("mnuSMCStyleStandard", null, null, true, true),
				AddRibbonButton("mnuSMCStyleIBCS", null, null, true, true),
				AddRibbonToggleButton("mnuSMCFormattingPane", "", null, true, true, true, true, false, false),
				AddRibbonButton("mnuSMCManualLayout", "", null, true, true));
			// Of the four style controls, only the formatting pane toggle is registered for
			// refresh, because it is the one whose pressed state has to track the pane.
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCFormattingPane");
			return oGroup;
		}

		private XElement GetSmallMultipleColorsGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.SMC.Colors", TextResources.GetString("mnugroupSMCColors"));
			// The palette gallery gets its items through callbacks (see GetPalettesItemCount,
			// GetPalettesItemImage and GetPalettesItemLabel below). The custom palette button is
			// added inside the gallery element rather than beside it in the group.
			XElement oGallery = AddRibbonGallery("mnuSMCColorPalettes", 1, true, true);
			oGallery.Add(AddRibbonButton("mnuSMCCustomColorPalette", "", "", false, false));
			oGroup.Add(
				oGallery,
				AddRibbonButton("mnuSMCColorChartBack", "", "", false, true),
				AddRibbonButton("mnuSMCColorChartAreaBack", "", "", false, true),
				AddRibbonButton("mnuSMCColorBorder", "", "", false, true),
				AddRibbonButton("mnuSMCColorAxis", "", "", false, true),
				AddRibbonButton("mnuSMCColorGridline", "", "", false, true)
				);
			_dynamicSmallMultipleRibbonItems.Add("mnuSMCChartColor");
			return oGroup;
		}

		/// <summary>
		/// Count() enumerates ChartBuilder.ColorPalettes on every call. The image and label methods
		/// below take indexes from 0 to this count minus one.
		/// </summary>
		public int GetPalettesItemCount()
		{
			return ChartBuilder.ColorPalettes.Count();
		}
		public System.Drawing.Image GetPalettesItemImage(int index)
		{
			// ElementAt throws ArgumentOutOfRangeException for an index outside the palette
			// sequence, so count, image and label must all read the same, unchanged sequence.
			System.Drawing.Color[] colors = ChartBuilder.ColorPalettes.ElementAt(index).Colors;
			// The 112 by 24 strip holds eight swatches: they start at x = 0, 14, …, 98, and the
			// last one ends at 110. A ninth swatch would start at 112 and be clipped off.
			System.Drawing.Bitmap image = new System.Drawing.Bitmap(112, 24);
			using (System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(image))
			{
				int offset = 0;
				// A palette whose Colors is null still yields a strip of the full size, only with
				// nothing drawn on it.
				if (colors != null)
				{
					foreach (System.Drawing.Color c in colors)
					{
						using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(c))
						{
							using (System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.Black))
							{
								// Each 12 by 12 swatch sits at y = 6, leaving 6 pixels above and
								// below in the 24-pixel height. The black outline is drawn over
								// the fill, and the 14-pixel step leaves a 2-pixel gap between
								// swatches.
								gfx.FillRectangle(brush, offset, 6, 12, 12);
								gfx.DrawRectangle(pen, offset, 6, 12, 12);
								offset = offset + 14;
							}
						}
					}
				}
			}
			// The Graphics object is disposed before returning, but the bitmap itself passes to
			// the caller, which is responsible for it.
			return image;
		}
		public string GetPalettesItemLabel(int index)
		{
			return ChartBuilder.ColorPalettes.ElementAt(index).Name;
		}

		private List<ComboItem> GetFontFamilies()
		{
			List<ComboItem> items = new List<ComboItem>();
			// The counter advances only when an item is added, so ids stay consecutive even when
			// families are skipped. For example, if the second family is skipped, the third family
			// gets "smcFontItem2".
			int i = 1;
			System.Drawing.Text.InstalledFontCollection fonts = new System.Drawing.Text.InstalledFontCollection();
			foreach (System.Drawing.FontFamily family in fonts.Families)
			{
				// Families whose name the IsNullOrEmpty extension rejects get no combo item.
				if (!family.Name.IsNullOrEmpty())
				{
					ComboItem item = new ComboItem("smcFontItem" + i++, family.Name);
					items.Add(item);
				}
			}
			return items;
		}
		private List<ComboItem> GetFontSizes()
		{
			// Ids are formatted with the invariant culture while labels use the current culture.
			// For example, 16 becomes the item ("s16", "16"). The list order is the display order.
			return new[] { 7, 8, 9, 10, 11, 12, 13, 14, 16, 18, 20, 24, 28 }.Select(i => new ComboItem("s" + i.ToString(CultureInfo.InvariantCulture), i.ToString())).ToList();
		}



		public XElement GetGridRibbonXML()
		{
			// The grid tab is left out (null) for in-cell-only users, for white labels without a
			// grid ribbon, and in runtime-only mode. The table and freeform tabs repeat this exact
			// check.
			if (m_oWorkbookSet.UserSettings.IncellOnly || !WhiteLabelController.HasGridRibbon(m_oWorkbookSet.UserSettings.WhiteLabel) || IsRuntimeOnly)
				return null;

			XElement oTab = CreateTab(RibbonGridTabId, TextResources.GetString("Grid"), "OnGridRibbonVisible");

			// Group : Grid
			oTab.Add(GetGridRibbonGridGroup());

			// The groups are added in the order in which they appear left to right on the tab.
			oTab.Add(GetGridRibbonNonEmptyGroup());

			// Group : WRITE_BACK
			oTab.Add(GetGridRibbonWritebackGroup());

			// Group : Explore
			oTab.Add(GetGridRibbonExploreGroup());

			// Group : INSERT
			oTab.Add(GetGridRibbonInsertGroup());

			// Group : STYLE
			oTab.Add(GetGridRibbonStyleGroup());

			// Group : Design
			oTab.Add(GetGridRibbonDesignGroup());

			// Group : Undo
			oTab.Add(GetGridRibbonUndoGroup());

			// Group : Comment
			oTab.Add(GetGridRibbonCommentGroup());


			return oTab;
		}

		private XElement GetGridRibbonDesignGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.Design", TextResources.GetString("mnugroupGridDesign"));

			// The Apply popup holds three nested submenus, for sort, rank and filter, followed by
			// a button that clears column and row settings.
			XElement oApplyMenu = AddRibbonPopupMenu("gridmnugroupApply", null, true, true, true, true, true, TextResources.GetString("mnugroupApply"));

			oApplyMenu.Add(AddRibbonPopupMenu("gridmnugroupApplySort", false, "innercolumnmember", true, "gridmnuSortAsc", "gridmnuSortDesc", null, "gridmnuSortAscNoBrk", "gridmnuSortDescNoBrk", null, "gridmnuSortAZ", "gridmnuSortZA"));
			oApplyMenu.Add(AddRibbonPopupMenu("gridmnugroupApplyRank", false, "innercolumnmember", true, "gridmnuRankTop10", "gridmnuRankTopOther", "gridmnuRankBottom10", "gridmnuRankBottomOther"));
			oApplyMenu.Add(AddRibbonPopupMenu("gridmnugroupApplyFilter", false, "innercolumnmember", true, "gridmnuFilterNegative", "gridmnuFilterZeros", "gridmnuFilterOther"));

			oApplyMenu.Add(AddRibbonMenuButton("gridmnuApplyClearColumnsAndRows", "innercolumnmember", true, true, true, false));

			// In the subtotal menu, a separator divides the five plain aggregates from the cube
			// aggregate, none and merge entries. Merge is a toggle, not a button.
			XElement oSubtotalMenu = AddRibbonPopupMenu("gridmnugroupSubtotals", null, true, true, true, true, true,
				TextResources.GetString("gridmnugroupSubtotals_Ribbon"), false, null, true, null);
			oSubtotalMenu.Add(AddRibbonMenuButton("gridmnuSubtotalsSum", "outerrowmember", true, true, true, false));
			oSubtotalMenu.Add(AddRibbonMenuButton("gridmnuSubtotalsAvg", "outerrowmember", true, true, true, false));
			oSubtotalMenu.Add(AddRibbonMenuButton("gridmnuSubtotalsMax", "outerrowmember", true, true, true, false));
			oSubtotalMenu.Add(AddRibbonMenuButton("gridmnuSubtotalsMin", "outerrowmember", true, true, true, false));
			oSubtotalMenu.Add(AddRibbonMenuButton("gridmnuSubtotalsCount", "outerrowmember", true, true, true, false));
			oSubtotalMenu.Add(AddRibbonMenuSeparator());
			oSubtotalMenu.Add(AddRibbonMenuButton("gridmnuSubtotalsCubeAggregate", "outerrowmember", true, true, true, false));
			oSubtotalMenu.Add(AddRibbonMenuButton("gridmnuSubtotalsNone", "outerrowmember", true, true, true, false));
			oSubtotalMenu.Add(AddRibbonMenuToggleButton("gridmnuSubtotalsMerge", "outerrowmember", false, true, true));

			// Member operations are split by separators into keep/remove, zoom out, and grouping
			// or set building.
			XElement oMemberMenu = AddRibbonPopupMenu("gridmnugroupMembers", null, true, true, true, true, true, TextResources.GetString("gridmnugroupMembers_Ribbon"));
			oMemberMenu.Add(AddRibbonMenuButton("gridmnuKeepOnly", "realmember", true, true, true, false));
			oMemberMenu.Add(AddRibbonMenuButton("gridmnuKeepOnlyExcept", "realmember", true, true, true, false));
			oMemberMenu.Add(AddRibbonMenuButton("gridmnuRemoveOnly", "realmember", true, true, true, false));
			oMemberMenu.Add(AddRibbonMenuSeparator());
			oMemberMenu.Add(AddRibbonMenuButton("gridmnuZoomOut", "realmember", true, true, true, false));
			oMemberMenu.Add(AddRibbonMenuButton("gridmnuZoomOutWithChildren", "realmember", true, true, true, false));
			oMemberMenu.Add(AddRibbonMenuSeparator());
			oMemberMenu.Add(AddRibbonMenuButton("gridmnuGroupMembers", "realmember", true, true, true, false));
			oMemberMenu.Add(AddRibbonMenuButton("gridmnuNamedSet", "realmember", true, true, true, false));
			oMemberMenu.Add(AddRibbonMenuButton("gridmnuTupleSet", "realmember", true, true, true, false));
			oMemberMenu.Add(AddRibbonMenuButton("gridmnuTupleArray", "realmember", true, true, true, false));

			// The grid offers four drill mode toggles. The table tab builds its own drill menu
			// with only the standard and asymmetric attribute toggles.
			XElement oDrillMenu = AddRibbonPopupMenu("gridmnuDrillMode", null, true, true, true, true, true, TextResources.GetString("gridmnuDrillMode"));
			oDrillMenu.Add(AddRibbonMenuToggleButton("grdmnuStandardDrill", "D_S", true, true, true));
			oDrillMenu.Add(AddRibbonMenuToggleButton("grdmnuAsymetricDrill", "D_A", true, true, true));
			oDrillMenu.Add(AddRibbonMenuToggleButton("grdmnuReplaceDrill", "D_R", true, true, true));
			oDrillMenu.Add(AddRibbonMenuToggleButton("grdmnuAsymetricAttributeDrill", "D_AA", true, true, true));

			// The order of these Add calls is the layout order inside the Design group.
			oGroup.Add(oApplyMenu);
			oGroup.Add(oSubtotalMenu);
			oGroup.Add(oMemberMenu);
			oGroup.Add(AddRibbonButton("gridmnuPlaceHolderManage", "", "CC", true, true, true, true));
			oGroup.Add(oDrillMenu);
			oGroup.Add(AddRibbonToggleButton("grdmnuCompactStyle", "COMPACT", null, true, true, true, true, false, false));

			return oGroup;
		}
		/// <summary>
		/// Returns no group. Because XContainer.Add ignores null, the Add call in GetGridRibbonXML
		/// leaves the tab without a style group.
		/// </summary>
		private XElement GetGridRibbonStyleGroup()
		{
			return null;
		}

		private XElement GetGridRibbonInsertGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.Insert", TextResources.GetString("mnugroupInsert"));

			// The chart popup's items are passed as ids directly to the helper, rather than being
			// added as child elements afterwards as the Apply menu's are.
			XElement oChartMenu = AddRibbonPopupMenu("gridmnugroupGridCharts", null, true, true, true, true, true, null, false, null, true,
				"gridmnuChartLowestMembers", "gridmnuChartHighestMembers", "gridmnuChartAllMembers", "gridmnuChartLevel", null, "gridmnuChartManage");

			oGroup.Add(AddRibbonButton("gridmnuPlaceHolderCol", "innercolumnmember", "CC", true, true, true, true));
			oGroup.Add(AddRibbonButton("gridmnuPlaceHolderRow", "innerrowmember", "CR", true, true, true, true));
			oGroup.Add(oChartMenu);
			oGroup.Add(AddRibbonButton("gridmnuBlankCol", "innercolumnmember", "CR", true, true, true, true));

			return oGroup;
		}
		private XElement GetGridRibbonExploreGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.Explore", TextResources.GetString("mnugroupExplore"));

			oGroup.Add(AddRibbonButton("gridmnuGridBreakout", "", "B", true, true, true, true));
			oGroup.Add(AddRibbonButton("gridmnuGridDrillthrough", "", "D", true, true, true, true));
			oGroup.Add(AddRibbonButton("grdmnuTranspose", "", "T", true, true, true, false));
			oGroup.Add(AddRibbonButton("gridmnuGridActions", "", "A", true, true, true, true));
			return oGroup;
		}
		private XElement GetGridRibbonNonEmptyGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.NonEmpty", TextResources.GetString("mnugroupNonEmpty"));
			oGroup.Add(
				AddRibbonToggleButton("grdmnuNonEmptyCol", "NE_C", null, true, true, true, true),
				AddRibbonToggleButton("grdmnuNonEmptyRow", "NE_R", null, true, true, true, true));
			return oGroup;
		}

		private XElement GetGridRibbonWritebackGroup()
		{
			// This is the only grid group with a getVisible callback, so write-back can be hidden
			// while the other grid groups stay visible.
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.Writeback", TextResources.GetString("Writeback"), "GetGridRibbonGroupVisible");
			oGroup.Add(AddRibbonButton("grdmnuWritebackOffline", "", "W", true, true, true, false));
			return oGroup;
		}
		private XElement GetGridRibbonGridGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.GridGroup", TextResources.GetString("mnugroupGrid"));

			oGroup.Add(AddRibbonButton("gridmnuEditGrid", "", "E", true, true, true, true));
			oGroup.Add(AddRibbonButton("gridmnuRefreshGrid", "", "R", true, true, true, true));
			oGroup.Add(AddRibbonButton("gridmnuGridProperties", "", "P", true, true, true, false));
			return oGroup;
		}
		private XElement GetGridRibbonCommentGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.GridComment", TextResources.GetString("mnugroupGridComment"));

			oGroup.Add(AddRibbonButton("gridmnuAddComment", "", null, true, true, false, true));
			oGroup.Add(AddRibbonButton("gridmnuSearchComment", "", null, true, true, false, true));

			return oGroup;
		}
		private XElement GetGridRibbonUndoGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.GridUndo", TextResources.GetString("mnugroupGridUndo"));

			oGroup.Add(AddRibbonButton("gridmnuUndoGrid", "", null, true, true, false, true));
			oGroup.Add(AddRibbonButton("gridmnuRedoGrid", "", null, true, true, false, true));

			return oGroup;
		}


		/// <summary>
		/// Uses the grid's white-label check (HasGridRibbon) as well, so the table tab appears
		/// under exactly the same conditions as the grid tab.
		/// </summary>
		public XElement GetTableRibbonXML()
		{
			// Only expose Table ribbon in full Excel mode.
			if (m_oWorkbookSet.UserSettings.IncellOnly || !WhiteLabelController.HasGridRibbon(m_oWorkbookSet.UserSettings.WhiteLabel) || IsRuntimeOnly)
				return null;

			XElement oTab = CreateTab(RibbonTableTabId, TextResources.GetString("Table"), "OnTableRibbonVisible");

			// Group : Table
			oTab.Add(GetTableRibbonTableGroup());

			// Group : Column
			oTab.Add(GetTableRibbonColumnGroup());

			// Group : Filter
			oTab.Add(GetTableRibbonFilterGroup());

			return oTab;
		}

		private XElement GetTableRibbonTableGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.TableGroup", TextResources.GetString("mnugroupTable"));

			oGroup.Add(AddRibbonButton("tblmnuEditTable", "", "E", true, true, true, false));
			oGroup.Add(AddRibbonButton("tblmnuRefreshTable", "", "R", true, true, true, false));
			oGroup.Add(AddRibbonButton("tblmnuTableProperties", "", "P", true, true, true, false));

			return oGroup;
		}

		private XElement GetTableRibbonColumnGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.TableColumnGroup", TextResources.GetString("mnugroupTableColumn"));

			oGroup.Add(AddRibbonButton("tblmnuSortAsc", "", "A", true, true, true, false));
			oGroup.Add(AddRibbonButton("tblmnuSortDesc", "", "D", true, true, true, false));
			oGroup.Add(AddRibbonButton("tblmnuSortClear", "", "C", true, true, true, false));
			oGroup.Add(AddRibbonButton("tblmnuInsertCalc", "", "I", true, true, true, true));

			// The table drill menu reuses the grid's "gridmnuDrillMode" label text but has its own
			// control ids.
			XElement oDrillMenu = AddRibbonPopupMenu("tblmnuDrillMode", null, true, true, true, true, true, TextResources.GetString("gridmnuDrillMode"));
			oDrillMenu.Add(AddRibbonMenuToggleButton("tblmnuStandardDrill", "D_S", true, true, true));
			oDrillMenu.Add(AddRibbonMenuToggleButton("tblmnuAsymetricAttributeDrill", "D_AA", true, true, true));
			
			// The visibility callback is attached after the menu is built. This only works as long
			// as AddRibbonPopupMenu emits no getVisible of its own, because XElement throws when
			// an attribute with the same name is added twice.
			oDrillMenu.Add(new XAttribute("getVisible", "OnRibbonButtonGetVisible"));

			oGroup.Add(oDrillMenu);
			return oGroup;
		}

		private XElement GetTableRibbonFilterGroup()
		{
			XElement oGroup = CreateGroup("TalmeVio.Ribbon.FilterGroup", TextResources.GetString("mnugroupTableZeroFilter"));

			// A single toggle makes up the zero filter group.
			oGroup.Add(AddRibbonToggleButton("tblmnuFilterZeros", "", null, true, true, true, false, false, true));

			return oGroup;
		}

		// Freeform Ribbon
		public XElement GetFreeformRibbonXML()
		{
			// Only expose Freeform ribbon in full Excel mode.
			if (m_oWorkbookSet.UserSettings.IncellOnly || !WhiteLabelController.HasGridRibbon(m_oWorkbookSet.UserSettings.WhiteLabel) || IsRuntimeOnly)
				return null;

			// The freeform tab builds its groups inline instead of through separate getter
			// methods. Its group ids are spelled "Freefrom" and must stay as they are wherever the
			// ribbon refers to them.
			XElement oTab = CreateTab(RibbonFreeformTabId, TextResources.GetString("FreeformReport"), "OnFreeformRibbonVisible");

			XElement freeformRibbonGroup = CreateGroup("TalmeVio.Ribbon.FreefromGroup", TextResources.GetString("FreeformReport"));
			freeformRibbonGroup.Add(
				AddRibbonButton("freestylemnuRefresh", "", "R", true, true, true, false),
				AddRibbonButton("freestylemnuProperties", "", "P", true, true, true, false),
				AddRibbonToggleButton("freestyleUseAliasAsCaption", "USE_ALIAS_AS_CAP", null, true, true, true, false, true, false),
				AddRibbonButton("freestylemnuWritebackOffline", "", "W", true, true, true, false, true));
			oTab.Add(freeformRibbonGroup);

			XElement freeformNonEmptyGroup = CreateGroup("TalmeVio.Ribbon.FreefromNonEmptyGroup", TextResources.GetString("mnugroupNonEmpty"));
			freeformNonEmptyGroup.Add(
				AddRibbonToggleButton("freestylemnuNonEmptyCol", "NE_C", null, true, true, true, false),
				AddRibbonToggleButton("freestylemnuNonEmptyRow", "NE_R", null, true, true, true, false));
			oTab.Add(freeformNonEmptyGroup);

			XElement freeformNonZeroGroup = CreateGroup("TalmeVio.Ribbon.FreefromNonZeroGroup", TextResources.GetString("mnugroupNonZero"));
			freeformNonZeroGroup.Add(
				AddRibbonToggleButton("freestylemnuNonZeroCol", "NZ_C", null, true, true, true, false),
				AddRibbonToggleButton("freestylemnuNonZeroRow", "NZ_R", null, true, true, true, false));
			oTab.Add(freeformNonZeroGroup);

			XElement freeformExploreGroup = CreateGroup("TalmeVio.Ribbon.FreefromExplore", TextResources.GetString("mnugroupExplore"));
			// The drill split button sits between the member picker and transpose in the Explore
			// group.
			freeformExploreGroup.Add(AddRibbonButton("freestylemnuMemberPicker", "", null, true, true, true, false), GetFreestyleDrillButton(), AddRibbonButton("freestylemnuTranspose", "", "T", true, true, true, false));
			oTab.Add(freeformExploreGroup);

			XElement freeformUndoGroup = CreateGroup("TalmeVio.Ribbon.FreefromUndo", TextResources.GetString("mnugroupGridUndo"));
			freeformUndoGroup.Add(AddRibbonButton("freestylemnuUndo", "", null, true, true, false, true));
			freeformUndoGroup.Add(AddRibbonButton("freestylemnuRedo", "", null, true, true, false, true));
			oTab.Add(freeformUndoGroup);
			
			return oTab;
		}

		#region Freeform toolbar drill menu items
		/// <summary>
		/// Builds a split button: a large button that raises the drill action directly, joined to a
		/// popup with drill-to-level (a dynamic menu whose items come from a callback), leaves,
		/// descendants, and, after a separator, parent and parent-with-siblings.
		/// </summary>
		private XElement GetFreestyleDrillButton()
		{
			XElement oDrillMenu = AddRibbonPopupMenu("freestylemnuDrillMenu", TextResources.GetString("freestylemnuDrillSubMenu"), false, false, false, false, true);
			oDrillMenu.Add(AddRibbonDynamicMenu("freestylemnuDrillToLevel", TextResources.GetString("freestylemnuDrillToLevel"), false));
			oDrillMenu.Add(AddRibbonMenuButton("freestylemnuDrillToLeaves"));
			oDrillMenu.Add(AddRibbonMenuButton("freestylemnuDrillToDescendants"));
			oDrillMenu.Add(AddRibbonMenuSeparator());
			oDrillMenu.Add(AddRibbonMenuButton("freestylemnuDrillToParent"));
			oDrillMenu.Add(AddRibbonMenuButton("freestylemnuDrillToParentAndSiblings"));
			// The custom UI schema expects a splitButton's button to come before its menu, so the
			// argument order here matters. The id is "freestylemnuDrill_SpitBtn" as written.
			return new XElement(GetCustomUiNamespace() + "splitButton", new XAttribute("id", "freestylemnuDrill_SpitBtn"), new XAttribute("size", "large"), new XAttribute("enabled", "true"),
			                    AddRibbonButtonCore("button", "freestylemnuDrillSubMenu", null, null, false, true, true, false, false, "OnActionCallback"), oDrillMenu);
		}
		#endregion

		// Tab creation

		private XElement CreateTab(string id, string label, string getvis = null)
		{
			// Every tab is placed in the namespace returned by GetCustomUiNamespace. getVisible is
			// requested through GetAttributeCheckingNull, which receives null when no callback
			// name is given.
			return new XElement(GetCustomUiNamespace() + "tab", new XAttribute("id", id),
			                    new XAttribute("label", label),
			                    GetAttributeCheckingNull("getVisible", getvis));
		}

		// Group creation

		private XElement CreateGroup(string id, string label)
		{
			// Convenience overload for groups that are always visible: it passes null as the
			// visibility callback name.
			return CreateGroup(id, label, null);
		}

		private XElement CreateGroup(string id, string label, string getvis)
		{
			// Has the same shape as CreateTab, but emits a group element. Its id must be unique
			// across the whole custom UI, or the ribbon XML is rejected.
			return new XElement(GetCustomUiNamespace() + "group",
			                    new XAttribute("id", id),
			                    new XAttribute("label", label),
			                    GetAttributeCheckingNull("getVisible", getvis));
		}


		// Cube Builder Ribbon
		public XElement GetCubeBuilderRibbonXML()
		{
			// Only expose Cube Builder ribbon if local cubes may be created
			if (m_oWorkbookSet.UserSettings.IncellOnly || !m_oWorkbookSet.UserSettings.CanCreateLocalCubes)
				return null;

			// The cube builder tab needs only the in-cell-only flag to be off and local cube
			// creation to be allowed. Its tab and group labels are literal English strings, not
			// TextResources lookups.
			XElement oTab = CreateTab(RibbonCubeBuilderTabId, "Cube Builder", "OnCubeBuilderRibbonVisible");

			// Option group
			XElement oOptionGroup = CreateGroup("TalmeVio.Ribbon.CubeBuilderOptionsGroup", "Options");
			oTab.Add(oOptionGroup);

			// One variable is reused for the three buttons, and each button is added to the group
			// before the variable is reassigned.
			XElement oRibbonButton = AddRibbonButton("cubebuildRedesign", null, null, true, true, true, false);
			oOptionGroup.Add(oRibbonButton);

			oRibbonButton = AddRibbonButton("cubebuildRefresh", null, null, true, true, true, false);
			oOptionGroup.Add(oRibbonButton);

			oRibbonButton = AddRibbonButton("cubebuildExportFile", null, null, true, true, true, false);
			oOptionGroup.Add(oRibbonButton);

			return oTab;
		}

		internal void RibbonLoaded(Microsoft.Office.Core.IRibbonUI ribbon)
		{
			_logger.Debug("{caller}", _logger.CallerName());
			// Stores the ribbon that Office passes at load time, cast to the ExcelDna IRibbonUI
			// alias. Every later activate or invalidate call goes through this field.
			m_oRibbon = (IRibbonUI)ribbon;
		}

		public void ActivateDesignerTab()
		{
			if (m_oRibbon != null)
			{
				_logger.Debug("{caller}", _logger.CallerName());
				// Switches the visible ribbon tab to the designer tab. Nothing happens before
				// RibbonLoaded has stored the ribbon.
				m_oRibbon.ActivateTab(RibbonDesignModeTabId);
			}
		}
		public void ActivateDataEntryTab()
		{
			if (m_oRibbon != null)
			{
				_logger.Debug("{caller}", _logger.CallerName());
				m_oRibbon.ActivateTab(RibbonDataEntryTabId);
			}
		}
		public void ActivateDashboardTab()
		{
			if (m_oRibbon != null)
			{
				_logger.Debug("{caller}", _logger.CallerName());
				m_oRibbon.ActivateTab(RibbonDashboardTabId);
			}
		}

		public void InvalidateDesignerRibbon()
		{
			if (m_oRibbon != null)
			{
				_logger.Debug("{caller}", _logger.CallerName());
				// Invalidates the tab and then the whole ribbon, so Office re-queries every
				// callback, not only those of this tab. The other Invalidate*Ribbon methods below
				// follow the same two-step pattern for their own tabs.
				m_oRibbon.InvalidateControl(RibbonDesignModeTabId);
				m_oRibbon.Invalidate();
			}
		}

		public void InvalidateDataEntryRibbon()
		{
			if (m_oRibbon != null)
			{
				_logger.Debug("{caller}", _logger.CallerName());
				m_oRibbon.InvalidateControl(RibbonDataEntryTabId);
				m_oRibbon.Invalidate();
			}
		}

		public void InvalidateDashboardRibbon()
		{
			if (m_oRibbon != null)
			{
				_logger.Debug("{caller}", _logger.CallerName());
				m_oRibbon.InvalidateControl(RibbonDashboardTabId);
				m_oRibbon.Invalidate();
			}
		}

		public void InvalidateGridRibbon()
		{
			if (m_oRibbon != null)
			{
				_logger.Debug("{caller}", _logger.CallerName());
				m_oRibbon.InvalidateControl(RibbonGridTabId);
				m_oRibbon.Invalidate();
			}
		}

		public void InvalidateTableRibbon()
		{
			if (m_oRibbon != null)
			{
				_logger.Debug("{caller}", _logger.CallerName());
				m_oRibbon.InvalidateControl(RibbonTableTabId);
				m_oRibbon.Invalidate();
			}
		}
		public void InvalidateFreeformRibbon()
		{
			if (m_oRibbon != null)
			{
				_logger.Debug("{caller}", _logger.CallerName());
				m_oRibbon.InvalidateControl(RibbonFreeformTabId);
				m_oRibbon.Invalidate();
			}
		}
		public void InvalidateCubeBuilderRibbon()
		{
			if (m_oRibbon != null)
			{
				_logger.Debug("{caller}", _logger.CallerName());
				m_oRibbon.InvalidateControl(RibbonCubeBuilderTabId);
				m_oRibbon.Invalidate();
			}
		}

		internal void InvalidateRibbon()
		{
			if (m_oRibbon != null)
			{
				_logger.Debug("{caller}", _logger.CallerName());
				// Invalidates the whole ribbon without naming a tab. Like the methods above, it is
				// a silent no-op until the ribbon has been loaded.
				m_oRibbon.Invalidate();
			}
		}
	}
}
