/*
 * Builds the Office Fluent ribbon XML for this partial Menu class as LINQ to XML elements under
 * the custom UI namespace from GetCustomUiNamespace. Group builders such as the web, insert,
 * in-cell and dynamic chart groups put together buttons, split buttons, boxes and popup menus
 * through shared helpers, and some items are added or removed by user settings, license checks or
 * white-label rules. The methods that return strings produce standalone menu documents with their
 * own xmlns attribute, listing workbook aspects or refresh targets for dynamic menus. Their
 * per-object button ids are a fixed prefix plus a hash code or connection id, and every refresh
 * button routes to OnActionCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Office.Core;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Publication;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel;
using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.Addin
{
	/// <summary>
	/// The Talmevio xml menu.
	/// </summary>
	public partial class Menu : IDisposable
	{
        /// <summary>
        /// Short web group with a single split button; its enablement flags come from
        /// LicenseCheck.CanPublish, whereas GetRibbonWebGroup reads UserSettings.CanPublish.
        /// </summary>
        XElement GetRibbonInCellWebGroup()
        {
            var wg = CreateGroup("Web", TextResources.GetString("mnugroupWeb"));

            // The last three arguments are the submenu item ids, passed as params after the empty
            // string argument.
            wg.Add(AddRibbonSplitButton("btngroupWeb", true, "mnuPublish", this.m_oWorkbookSet.LicenseCheck.CanPublish, this.m_oWorkbookSet.LicenseCheck.CanPublish, "", "mnuPublishSubItem", "mnuAddWebParameter", "mnuWebParameters"));

            return wg;
        }

        /// <summary>
        /// Full web group: a publish split button whose submenu depends on settings, followed by a
        /// popup for managing web parameters and aspects that ends in a dynamic aspect list.
        /// </summary>
        XElement GetRibbonWebGroup()
        {
            XElement wg = CreateGroup("Web", TextResources.GetString("mnugroupWeb"));

            // The submenu is collected in a list so the SQL query item can be left out. With
            // CanDesignSQL set, the order is SubItem, null, Template, SqlQuery, Connection, null,
            // Alerts, null, Scheduling; without it, SqlQuery is missing and everything else stays
            // in place.
            List<string> publishSubmenu = new List<string>();
            publishSubmenu.Add("mnuPublishSubItem");
            publishSubmenu.Add(null);
            publishSubmenu.Add("mnuWebPublishTemplate");
            if (m_oWorkbookSet.UserSettings.CanDesignSQL)
            {
                publishSubmenu.Add("mnuPublishSqlQuery");
            }
            // The nulls in this range sit between the connection, alerts and scheduling ids, the
            // same way the other submenus in this class put null between item runs.
            publishSubmenu.AddRange(new[] { "mnuPublishConnection", null, "mnuAlerts", null, "mnuScheduling" });

        
            // CanPublish is passed in both flag positions, so a user without publish rights gets
            // both flags false.
            wg.Add(AddRibbonSplitButton("btngroupWeb", 
                true, 
                "mnuPublish",
                this.m_oWorkbookSet.UserSettings.CanPublish, 
                this.m_oWorkbookSet.UserSettings.CanPublish, 
                "",
                publishSubmenu.ToArray()));

            // The trailing strings are the popup's items, with a null between the parameter items
            // and mnuManageAspects.
            XElement oPresButtons = AddRibbonPopupMenu("mnuManageWeb",
                TextResources.GetString("mnuManageWeb"),
                false,
                true,
                true,
                true,
                false,
                TextResources.GetString("mnuManageWeb"),
				true,
                null,
                false,
                "mnuAddWebParameter",
                "mnuWebParameters",
                null,
                "mnuManageAspects");

            // The dynamic menu is appended after the fixed items, so it always comes last in the
            // popup.
            var aspectListMenu = AddRibbonDynamicMenu("mnuAspectList", TextResources.GetString("mnuAspectList"), false);
            oPresButtons.Add(aspectListMenu);

            wg.Add(oPresButtons);

            return wg;
        }

        /// <summary>
        /// Returns the content for the aspect dynamic menu as an XML string. It holds one button
        /// per aspect of the current workbook and is an empty menu element when there are no
        /// aspects.
        /// </summary>
        public string GetAspectList()
        {
            XNamespace ns = GetCustomUiNamespace();

            // The xmlns attribute is written out explicitly because this element is sent as its
            // own XML document and not nested in the main ribbon tree.
            XElement oXmlStruct = new XElement(ns + "menu", new XAttribute("xmlns", ns));

            // The cast to the model Workbook throws InvalidCastException if GetWorkbook returns
            // some other type.
            foreach (var oAspect in ((TalmeVio.Model.Workbook)m_oWorkbookSet.GetWorkbook()).WorkbookAspects)
            {
                // The id is "aspect" followed by the aspect's hash code, so a click can only be
                // matched back to an aspect that returns the same hash code. Two aspects with
                // equal hash codes would get the same id.
                XElement itemEl = AddRibbonMenuButton("aspect" + oAspect.GetHashCode().ToString(), oAspect.GetHashCode().ToString(), false);

                // SetAttributeValue replaces any label already set by the helper, so the visible
                // text is the aspect's Name.
                itemEl.SetAttributeValue("label", oAspect.Name);

                oXmlStruct.Add(itemEl);
            }

            return oXmlStruct.ToString();
        }

        /// <summary>
        /// Insert group for TM1 slicers with two large-style buttons, the slicer group and the IBCS
        /// table.
        /// </summary>
        XElement GetRibbonTm1SlicerGroup()
        {
            XElement sliceGroup = CreateGroup("TalmeVio.Excel.Insert.TM1Slicers", TextResources.GetString("Insert"));

            sliceGroup.Add(AddRibbonButton("mnugroupSlicers", "", "G"), AddRibbonButton("mnuInsertIbcsTable", "", "G"));
            return sliceGroup;
        }
        /// <summary>
        /// Makes a button that shows only its icon. The flag values passed to AddRibbonButton are
        /// the same for every compact button.
        /// </summary>
        XElement AddCompactRibbonButton(string id)
        {
            var buttonEl = AddRibbonButton(id, "", null, false, true, true,false);
            // XElement.Add throws InvalidOperationException if the element already has a showLabel
            // attribute, so this relies on AddRibbonButton not setting one.
            buttonEl.Add(new XAttribute("showLabel", false));
            return buttonEl;
        }
        /// <summary>
        /// Dynamic charts group: a large small-multiple button, a three-row grid of compact
        /// business chart buttons, a business rules popup and the annotated viewport button.
        /// </summary>
        XElement GetRibbonTm1DynamicChartGroup()
        {
            // The outer box gets false and the row boxes get true as their second argument, so the
            // rows are laid out unlike the container that stacks them.
            XElement oRootBox = AddRibbonBox("tm1BusinessMainChartBox", false);
            XElement oBox1Row1 = AddRibbonBox("tm1BusinessChartBoxRow1",true);
            XElement oBox1Row2 = AddRibbonBox("tm1BusinessChartBoxRow2", true);
            XElement oBox1Row3 = AddRibbonBox("tm1BusinessChartBoxRow3", true);


            // The rows are attached before they are filled. This works because XElement.Add
            // attaches an element with no parent as the same instance, so buttons added later
            // still show up under the root box.
            oRootBox.Add(oBox1Row1);
            oRootBox.Add(oBox1Row2);
            oRootBox.Add(oBox1Row3);

            
            
            // Rows hold four, three and three compact buttons, for ten business chart variants in
            // all.
            oBox1Row1.Add(AddCompactRibbonButton("mnuInsertSmallMultipleBusinessColumnVariance"));
            oBox1Row1.Add(AddCompactRibbonButton("mnuInsertSmallMultipleBusinessColumnVariancePercentLolliplot"));
            oBox1Row1.Add(AddCompactRibbonButton("mnuInsertSmallMultipleBusinessColumnValuesWithVarianceOffsetBar"));
            oBox1Row1.Add(AddCompactRibbonButton("mnuInsertSmallMultipleBusinessColumnValuesWithVarianceArrow"));

            oBox1Row2.Add(AddCompactRibbonButton("mnuInsertSmallMultipleBusinessColumnValuesCompare"));
            oBox1Row2.Add(AddCompactRibbonButton("mnuInsertSmallMultipleBusinessColumnValuesWithForecastTwoColumns"));
            oBox1Row2.Add(AddCompactRibbonButton("mnuInsertSmallMultipleBusinessColumnWaterfall"));

            oBox1Row3.Add(AddCompactRibbonButton("mnuInsertSmallMultipleBusinessColumnWaterfallPeriodComparison"));
            oBox1Row3.Add(AddCompactRibbonButton("mnuInsertSmallMultipleBusinessColumnValuesCompareLines"));
            oBox1Row3.Add(AddCompactRibbonButton("mnuInsertSmallMultipleBusinessColumnValuesCompareLinesCumulative"));


            // The popup holds only the two business rule items; the chart variants themselves sit
            // in the compact rows above.
            var oBtnChartBusiness = AddRibbonPopupMenu("btngroupSmallMultipleBusiness",
                        TextResources.GetString("mnuBusinessRules"),
                        false,
                        true,
                        true,
                        true,
                        false,
                        TextResources.GetString("mnuBusinessRules"),
			            false,
                        null,
                        false,
                        "mnuInsertBusinessRules",
                        "mnuInsertBusinessRuleSheet");


            // The annotated viewport button gets CanUseMessage in the same argument slot that
            // GetRibbonInsertGroup uses.
            XElement oDynamicChart = CreateGroup("TalmeVio.Excel.Insert.DynamicCharts", TextResources.GetString("Dynamic Charts"));

            oDynamicChart.Add(AddRibbonButton("mnuInsertSmallMultiple", "", "G"),
                              oRootBox,
                              oBtnChartBusiness,
                              AddRibbonButton("mnuInsertAnnotedViewportAuto", "", "", true, true, this.m_oWorkbookSet.UserSettings.CanUseMessage,false));

            return oDynamicChart;
        }

        /// <summary>
        /// In-cell charts group: three in-cell buttons shown directly and the remaining in-cell ids
        /// in a "more" popup.
        /// </summary>
        XElement GetRibbonTm1IncellGroup()
        {
            // The second argument is the raw resource key "mnugroupMore", while the later label
            // argument is the looked-up text for the same key.
            XElement oBtnChartMenu = AddRibbonPopupMenu("mnuInsertInCellChart",
                        "mnugroupMore",
                        false,
                        true,
                        true,
                        true,
                        false,
                        TextResources.GetString("mnugroupMore"),
			            false,
                        null,
                        false,
                        "mnuInsertInCell2",
                        "mnuInsertInCell13",
                        "mnuInsertInCell3",
                        "mnuInsertInCell4",
                        "mnuInsertInCell9",
                        null,
                        "mnuInsertInCell6",
                        "mnuInsertInCell7",
                        "mnuInsertInCell8",
                        "mnuInsertInCell14",
                        null,
                        "mnuInsertInCell10",
                        "mnuInsertInCell11",
                        null,
                        "mnuInsertInCell15");

            // Its group id is the same as the one in GetRibbonInCellInsertGroup.
            XElement oIncellChart = CreateGroup("TalmeVio.Excel.Insert.InCell", TextResources.GetString("IncellCharts"));

            // A separator comes first, ahead of the buttons. Items 1, 5 and 12 are taken out of
            // the popup list because they appear here.
            oIncellChart.Add(AddRibbonSeparator(),
                             AddRibbonButton("mnuInsertInCell1", "", "G"),
                             AddRibbonButton("mnuInsertInCell5", "", "G"),
                             AddRibbonButton("mnuInsertInCell12", "", "G"),
                             oBtnChartMenu);
                             

            return oIncellChart;
        }

        XElement GetRibbonInCellInsertGroup()
        {
            // all MIEL GROUPS are included to be able to determine if group is enabled. So keep as is.
            XElement instGroup = CreateGroup("TalmeVio.Excel.Insert.InCell", TextResources.GetString("mnugroupInsertIncell"));

            // The three separators split the seventeen buttons into runs of six, six, two and one.
            // The null entries in the GetRibbonInsertGroup split button fall at the same points.
            instGroup.Add(AddRibbonButton("mnuInsertInCell1", "", "G"),
                          AddRibbonButton("mnuInsertInCell2", "", "G"),
                          AddRibbonButton("mnuInsertInCell13", "", "G"),
                          AddRibbonButton("mnuInsertInCell3", "", "G"),
                          AddRibbonButton("mnuInsertInCell4", "", "G"),
                          AddRibbonButton("mnuInsertInCell9", "", "G"),
                          AddRibbonSeparator(),
                          AddRibbonButton("mnuInsertInCell5", "", "G"),
                          AddRibbonButton("mnuInsertInCell12", "", "G"),
                          AddRibbonButton("mnuInsertInCell6", "", "G"),
                          AddRibbonButton("mnuInsertInCell7", "", "G"),
                          AddRibbonButton("mnuInsertInCell8", "", "G"),
                          AddRibbonButton("mnuInsertInCell14", "", "G"), 
                          AddRibbonSeparator(),
                          AddRibbonButton("mnuInsertInCell10", "", "G"),
                          AddRibbonButton("mnuInsertInCell11", "", "G"),
                          AddRibbonSeparator(),
                          AddRibbonButton("mnuInsertInCell15", "", "G"));

            return instGroup;
        }

        /// <summary>
        /// Extras popup that holds only the about item.
        /// </summary>
        XElement GetRibbonUnsortedMenuCydavanSimple()
        {
            XElement oUnsortedMenu = AddRibbonPopupMenu("mnuTGKUnsorted",
                        null,
                        false,
                        false,
                        false,
                        true,
                        false,
                        TextResources.GetString("mnugroupExtras"),
                        true);

            oUnsortedMenu.Add(AddRibbonMenuButton("mnuAboutTGK", "", false));

            return oUnsortedMenu;
        }

        /// <summary>
        /// Simplified insert group: three "S"-style buttons followed by a formula popup with two
        /// link items.
        /// </summary>
        XElement GetRibbonInsertGroupCydavanSimple()
        {
            XElement instGroup = CreateGroup("TalmeVio.Excel.InsertGeneral.InCell", TextResources.GetString("mnugroupInsert"));

            XElement oFormulaMenu = AddRibbonPopupMenu("insertformula",
                        "Formula",
                        false,
                        true,
                        true,
                        true,
                        false,
                        TextResources.GetString("mnugroupInsertFormula"),
                        true);

            // The link buttons are built before the popup is attached and then added to it after,
            // which works for the same reason as in the dynamic chart boxes: oFormulaMenu is
            // attached as its own instance.
            XElement oButtonLink = AddRibbonMenuButton("mnuInsertTGKLink", null);
            XElement oButtonWeb = AddRibbonMenuButton("mnuInsertTGKWebReportLink", null);

            // This id is the same as the one AddRibbonInsertInCellFormulaMenu builds, but its
            // items use the TGK link ids in place of the XL3 ones.
            instGroup.Add(AddRibbonButton("mnuInsertSlicerExcelTgk", "", "S"),
                          AddRibbonButton("mnuInsertMap", "", "S"),
                          AddRibbonButton("mnuInsertTGKTreeMap", "", "S"),
                          oFormulaMenu);

            oFormulaMenu.Add(oButtonLink,
                             oButtonWeb);

            return instGroup;
        }
        
        XElement GetRibbonInCellInsertGeneralGroup()
        {
            // all MIEL GROUPS are included to be able to determine if group is enabled. So keep as is.
            XElement instGroup = CreateGroup("TalmeVio.Excel.InsertGeneral.InCell", TextResources.GetString("mnugroupInsert"));

            instGroup.Add(AddRibbonInsertInCellFormulaMenu());

            return instGroup;
        }
		XElement GetRibbonInCellToolsGroup()
        {
			// all MIEL GROUPS are included to be able to determine if group is enabled. So keep as is.
			XElement toolsGroup = CreateGroup("TalmeVio.Excel.InCell.Tools", TextResources.GetString("mnugroupTools"));

            toolsGroup.Add(GetRibbonInCellOptionsMenu(), GetRibbonInCellUnsortedMenu());

			return toolsGroup;
        }
        
        /// <summary>
        /// Insert data group: a large split button for grids, reports and tables, a favourites
        /// dynamic menu, a separator, and a slicer split button whose items depend on the
        /// white-label type.
        /// </summary>
        XElement GetRibbonInsertDataGroup()
        {
			XElement instGroup = CreateGroup("InsertData", TextResources.GetString("mnugroupInsertData"));


            // Nulls split the slicer items into insert, workbook slicer and pager runs. Items the
            // white label does not allow are removed from this list, not disabled.
            List<string> slicerSubmenu = new List<string>() { "mnuInsertComboBox", "mnuInsertSlicerSQL", "mnuInsertSlicerExcel", null, "mnuWorkbookSlicers", "mnuSlicerList", null, "mnuInsertPager" };
            // List.Remove drops only the first match and does nothing if the id is absent; each id
            // appears once here, so every removal takes out exactly one item.
            if (!WhiteLabelController.CanUseRelationalConnections(m_oWorkbookSet.LicenseCheck.WhiteLabelType))
            {
                slicerSubmenu.Remove("mnuInsertSlicerSQL");
            }  
            if (!WhiteLabelController.CanUseExcelConnections(m_oWorkbookSet.LicenseCheck.WhiteLabelType))
            {
                slicerSubmenu.Remove("mnuInsertSlicerExcel");
            }


            // This split button is built by hand instead of through AddRibbonSplitButton so that
            // it can hold a custom popup with a nested freestyle report menu.
            var gridTableMenu = new XElement(this.GetCustomUiNamespace() + "splitButton",
                        new XAttribute("id", "btngrpGridOrTable"),
                        new XAttribute("size", "large"), 
                        AddRibbonButtonCore("button", "mnugrpGridOrTable", null, null,
                                        false, 
                                        true, 
                                        true, 
                                        false,
                                        false, 
                                        "OnActionCallback"));

            // The popup id is the split button's button id with "__mnu" appended.
            var menuEl = AddRibbonPopupMenu("mnugrpGridOrTable__mnu",
                "",
                false,
                false,
                false,
                true,
                false,
                null,
                true);

            // The freestyle item is a nested popup with two entries, creating a new report or one
            // from a range.
            menuEl.Add(AddRibbonMenuButton("mnuInsertGrid", "", true),

                        AddRibbonMenuButton("mnuInsertFormulaReport", "", true),
                        AddRibbonPopupMenu("mnuInsertFreestyleReport",
                            null,
                            false, true, false, true,
                            false,
                            null,
                            true,
                            null,
                            false,
                            "mnuInsertFreestyleReportNew", "mnuInsertFreestyleReportRange"));// BIC-2496

            // The relational table item shares the white-label check used for the SQL slicer, so
            // both appear or are hidden together.
            if (WhiteLabelController.CanUseRelationalConnections(m_oWorkbookSet.LicenseCheck.WhiteLabelType))
            {
                menuEl.Add(AddRibbonMenuButton("mnuInsertTable", "", true)); // MIEL-361-2364
            }

            // The IBCS table item is added whatever the white-label type.
            menuEl.Add(AddRibbonMenuButton("mnuInsertIbcsTable", "", true)); // MIEL-361-2364

			// menuEl is attached after all its items are in place, and only then does the split
			// button go into the group.
			gridTableMenu.Add(menuEl);
 
			instGroup.Add(
                gridTableMenu,
                          AddRibbonDynamicMenu("insertfavourite", TextResources.GetString("mnugroupInsertFav")),
                          AddRibbonSeparator(),
                          AddRibbonSplitButton("btngroupSlicers", true, "mnugroupSlicers", true, true, null, slicerSubmenu.ToArray())
                          );

            return instGroup;
        }
		
		/// <summary>
		/// Main reports insert group. Its items in order are the in-cell chart split button, small
		/// multiple and business chart menus, the annotated viewport button, the visualisation
		/// popup and the full formula popup.
		/// </summary>
		XElement GetRibbonInsertGroup()
        {
            XElement instGroup = CreateGroup("Reports", TextResources.GetString("mnugroupInsert"));

            // the group contains menu items AND groups - so include both
            instGroup.Add(AddRibbonSplitButton("btnInsertInCellChart",
                    true, "mnuInsertInCellChart",
                    true, true,
                    null,
                    "mnuInsertInCell1", 
                    "mnuInsertInCell2", 
                    "mnuInsertInCell13",
                    "mnuInsertInCell3",
                    "mnuInsertInCell4",
                    "mnuInsertInCell9",
                    null,
                    "mnuInsertInCell5",
                    "mnuInsertInCell12", 
                    "mnuInsertInCell6",
                    "mnuInsertInCell7",
                    "mnuInsertInCell8",
                    "mnuInsertInCell14",
                    null,
                    "mnuInsertInCell10",
                    "mnuInsertInCell11",
                    null,
                    "mnuInsertInCell15"),

                GetRibbonSmallMultipleChartMenu(),

                GetRibbonSmallMultipleBusinessChartMenu(),
                AddRibbonButton("mnuInsertAnnotedViewportAuto", "", "", true, true, this.m_oWorkbookSet.UserSettings.CanUseMessage, false),

                GetRibbonVisualisationMenu(),
 
                AddRibbonInsertFormulaMenu()
                );

            return instGroup;
        }

        /// <summary>
        /// Formula popup for the in-cell layout with only the link and web report link items. It
        /// has the same "insertformula" id as the full version.
        /// </summary>
        XElement AddRibbonInsertInCellFormulaMenu()
        {
            var oFormulaMenu = AddRibbonPopupMenu("insertformula",
                "Formula",
                    false,
                    true,
                    true,
                    true,
                    false,
                    TextResources.GetString("mnugroupInsertFormula"),
                    true);

            var oButtonLink = AddRibbonMenuButton("mnuInsertXL3Link", null);
            var oButtonWeb = AddRibbonMenuButton("mnuInsertXL3WebReportLink", null);      

            oFormulaMenu.Add(oButtonLink,
                              oButtonWeb);

            return oFormulaMenu;
        }

        /// <summary>
        /// Full formula popup: six lookup and navigation items, a separator, three link items,
        /// another separator, and the query generator.
        /// </summary>
        XElement AddRibbonInsertFormulaMenu()
        {
            var oFormulaMenu = AddRibbonPopupMenu("insertformula",
                "Formula",
                    false,
                    true,
                    true,
                    true,
                    false,
                    TextResources.GetString("mnugroupInsertFormula"),
                    true);

            var oButtonMemLookup = AddRibbonMenuButton("mnuInsertXL3MemberLookup", null);
            var oButtonLookup = AddRibbonMenuButton("mnuInsertXL3Lookup", null);
            var oButtonRank = AddRibbonMenuButton("mnuInsertXL3RankLookup", null);
            var oButtonMemberProperty = AddRibbonMenuButton("mnuInsertXL3MemberProperty", null);
            var oButtonDataSeriesLookup = AddRibbonMenuButton("mnuInsertXL3DataSeriesLookup", null);
            var oButtonMemberNavigate = AddRibbonMenuButton("mnuInsertXL3MemberNavigate", null);
            var oButtonLink = AddRibbonMenuButton("mnuInsertXL3Link", null);
            var oButtonWeb = AddRibbonMenuButton("mnuInsertXL3WebReportLink", null);
            var oButtonPicture = AddRibbonMenuButton("mnuInsertPictureLink", null);
            // The query generator is the only item here given an explicit false as its third
            // argument; the others use the helper's default.
            var oButtonQueryGen = AddRibbonMenuButton("mnuInsertQueryGenerator", null, false);

            oFormulaMenu.Add(oButtonMemLookup,
                             oButtonLookup,
                             oButtonRank,
                             oButtonMemberProperty,
                             oButtonDataSeriesLookup,
                             oButtonMemberNavigate,
                             AddRibbonMenuSeparator(),
                             oButtonLink,
                             oButtonWeb,
                             oButtonPicture,
                             AddRibbonMenuSeparator(),
                             oButtonQueryGen);

            return oFormulaMenu;
        }

        /// <summary>
        /// Adds a small multiple chart menu to the ribbon
        /// </summary>
        XElement GetRibbonSmallMultipleChartMenu()
        {
            // The SQL and Excel items are listed by default and then removed when the white-label
            // type does not allow those connection kinds, so the list always keeps at least the
            // SubItem entry.
            List<string> submenu = new List<string>() { "mnuInsertSmallMultipleSubItem", "mnuInsertSmallMultipleSQL", "mnuInsertSmallMultipleExcel" };
            if (!WhiteLabelController.CanUseRelationalConnections(m_oWorkbookSet.LicenseCheck.WhiteLabelType))
            {
                submenu.Remove("mnuInsertSmallMultipleSQL");
            }
            if (!WhiteLabelController.CanUseExcelConnections(m_oWorkbookSet.LicenseCheck.WhiteLabelType))
            {
                submenu.Remove("mnuInsertSmallMultipleExcel");
            }

            // Both flags are true here, so only the filtered item list changes with the license.
            return AddRibbonSplitButton("btngroupSmallMultiple", true, "mnuInsertSmallMultiple", true, true, null, submenu.ToArray());
        }

        /// <summary>
        /// Adds a small multiple business chart menu to the ribbon
        /// </summary>
        XElement GetRibbonSmallMultipleBusinessChartMenu()
        {
            // Ten chart variant items come first, then a null, then the two business rule items
            // that GetRibbonTm1DynamicChartGroup puts in a separate popup.
            return AddRibbonPopupMenu("btngroupSmallMultipleBusiness",
                        null,
                        false,
                        true,
                        true,
                        true,
                        false, null ,false , null, false,
                        "mnuInsertSmallMultipleBusinessColumnVariance",
                        "mnuInsertSmallMultipleBusinessColumnVariancePercentLolliplot",
                        "mnuInsertSmallMultipleBusinessColumnValuesWithVarianceOffsetBar",
                        "mnuInsertSmallMultipleBusinessColumnValuesWithVarianceArrow",
                        "mnuInsertSmallMultipleBusinessColumnValuesCompare",
                        "mnuInsertSmallMultipleBusinessColumnValuesWithForecastTwoColumns",
                        "mnuInsertSmallMultipleBusinessColumnWaterfall",
                        "mnuInsertSmallMultipleBusinessColumnWaterfallPeriodComparison",
                        "mnuInsertSmallMultipleBusinessColumnValuesCompareLines",
                        "mnuInsertSmallMultipleBusinessColumnValuesCompareLinesCumulative",
                        null,
                        "mnuInsertBusinessRules",
                        "mnuInsertBusinessRuleSheet");
        }

        /// <summary>
        /// Adds an Excel business chart menu to the ribbon
        /// </summary>
        XElement GetRibbonExcelBusinessChartMenu()
        {
            // Popup with a single sample item.
            return AddRibbonPopupMenu("btngroupExcelBusiness",
                        null,
                        false,
                        true,
                        true,
                        true,
                        false, null, false, null, false,
                        "mnuInsertExcelBusinessSample");
        }

        /// <summary>
        /// Calls the shorter AddRibbonPopupMenu overload, which takes only the id, two flags and an
        /// empty string ahead of nine chart items.
        /// </summary>
        XElement GetRibbonBusinessChartMenu()
        {
            return AddRibbonPopupMenu("mnuInsertBusinessChartPopUp",
                        false,
                        "",
                        false,
                        "mnuInsertBusinessChartVariance",
                        "mnuInsertBusinessChartWaterfall",
                        "mnuInsertBusinessChartCompareValues",
                        "mnuInsertBusinessChartValuesWithVarianceOffset",
                        "mnuInsertBusinessChartValuesWithForecast",
                        "mnuInsertBusinessChartValuesWithForecastTwoColumns",
                        "mnuInsertBusinessChartClusteredColumns",
                        "mnuInsertBusinessChartStackedColumns",
                        "mnuInsertBusinessChartStackedColumns100");
        }

        /// <summary>
        /// Visualisation popup with map, treemap and repeater, then viewport and widget items, then
        /// the dashboard sheet item, in three runs split by menu separators.
        /// </summary>
        XElement GetRibbonVisualisationMenu()
        {
            bool canInsertPowerBiObjects = TalmeVio.Controller.WhiteLabelController.CanInsertPowerBiObjects(m_oWorkbookSet.LicenseCheck.WhiteLabelType);

            XElement oVisMenu = AddRibbonPopupMenu("mnugroupVisualise",
                        null,
                        false,
                        true,
                        true,
                        true,
                        false,
                        TextResources.GetString("mnugroupVisualise"),
                        false);

            // The map item passes CanMap where the other items pass true, so only the map entry
            // follows a user setting.
            oVisMenu.Add(AddRibbonMenuButton("mnuInsertMap", "", true, this.m_oWorkbookSet.UserSettings.CanMap), 
                    AddRibbonMenuButton("mnuInsertTreemap", "", true,true),
                    AddRibbonMenuButton("mnuRepeater", "", true, true),
                    AddRibbonMenuSeparator(), 
                    AddRibbonMenuButton("mnuInsertScollableViewport", "", true, true),
                    AddRibbonMenuButton("mnuInsertScollableViewportWithTrigger", "", true, true),
                    AddRibbonMenuButton("mnuInsertPagedViewport", "", true, true),
                    AddRibbonMenuButton("mnuInsertCommentFrame", "", true, true),
                    AddRibbonMenuButton("mnuInsertWidget", "", true, true),
                    AddRibbonMenuSeparator(),
                    AddRibbonMenuButton("mnuDashboardSheet", "", true, true)
                    );
            
            return oVisMenu;
        }
   
        /// <summary>
        /// Returns the refresh menu for tables: a refresh-all button, a separator, and one submenu
        /// per worksheet that has at least one table, with a button for each table.
        /// </summary>
        internal string GetAllTablesRibbonXML()
        {
            XNamespace ns = this.GetCustomUiNamespace();
            // The root carries an explicit xmlns because the string is handed out as a separate
            // menu document.
            XElement root = new XElement(ns + "menu", new XAttribute("xmlns", ns), AddRibbonMenuButton("mnuRefreshAllTables", "", true), AddRibbonMenuSeparator());
            var wb = this.m_oWorkbookSet.GetWorkbook();
            foreach (Worksheet sheet in wb.Worksheets)
            {
                // Sheets with no tables are skipped, so no empty submenus appear. With no tables
                // anywhere, the result holds only the refresh-all button and the separator.
                if (sheet.Tables.Any())
                {
                    // Sheet names go through PrepareStringForDisplay before being used as labels;
                    // the submenu id is "alltable" plus the sheet's hash code.
                    var sheetEl = new XElement(ns + "menu", new XAttribute("id", "alltable" + sheet.GetHashCode().ToString()), new XAttribute("label", PrepareStringForDisplay(sheet.Name)));
                    foreach (Table oTable in sheet.Tables)
                    {
                        sheetEl.Add(GetTableRibbonRefreshXml(wb, oTable));
                    }
                    root.Add(sheetEl);
                }
            }
            return root.ToString();
        }

        /// <summary>
        /// Same structure as the table refresh menu, but covering grids, with "allgrid"-prefixed
        /// ids for both the sheet submenus and the grid buttons.
        /// </summary>
        internal string GetAllGridsRibbonXML()
        {
            XNamespace ns = this.GetCustomUiNamespace();
            XElement root = new XElement(ns + "menu", new XAttribute("xmlns", ns), AddRibbonMenuButton("mnuRefreshAllGrids", "", true), AddRibbonMenuSeparator());

            foreach (Worksheet sheet in this.m_oWorkbookSet.GetWorkbook().Worksheets)
            {
                if (sheet.Grids.Any())
                {
                    var sheetEl = new XElement(ns + "menu", new XAttribute("id", "allgrid" + sheet.GetHashCode().ToString()), new XAttribute("label", PrepareStringForDisplay(sheet.Name)));
                    foreach (Grid oGrid in sheet.Grids)
                    {
                        sheetEl.Add(this.GetGridRibbonRefreshXml(oGrid));
                    }
                    root.Add(sheetEl);
                }
            }

            return root.ToString();
        }

        /// <summary>
        /// Pivot view refresh menu. Unlike the grid and table menus it is flat, with one button per
        /// pivot-definition connection and no per-sheet grouping.
        /// </summary>
        internal string GetAllPivotViewsRibbonXML()
        {
            // Where is evaluated lazily, so the connection types are checked while the foreach
            // below runs.
            var pivotConnections = ((TalmeVio.Model.Workbook)m_oWorkbookSet.GetWorkbook()).Connections.Where((conn) => conn.Type.IsPivotDefinition());
            
            XNamespace ns = this.GetCustomUiNamespace();
            XElement root = new XElement(ns + "menu", new XAttribute("xmlns", ns), AddRibbonMenuButton("mnuRefreshAllPivotViews", "", true), AddRibbonMenuSeparator());

            foreach (var pivotViewConnection in pivotConnections)
            {
                 root.Add(this.GetPivotViewRefreshXml(pivotViewConnection));
            }

            return root.ToString();
        }

        /// <summary>
        /// The id comes from the connection's Id instead of a hash code, so it depends only on that
        /// Id value.
        /// </summary>
        private XElement GetPivotViewRefreshXml(Connection pivotViewConnection)
        {
            return new XElement(this.GetCustomUiNamespace() + "button", 
                new XAttribute("id", "allpivotview" + pivotViewConnection.Id.ToString()),
                new XAttribute("label", PrepareStringForDisplay(ObjectDescriptionHelper.GetConnectionCaption(pivotViewConnection,true,true))),
                new XAttribute("onAction", "OnActionCallback"));
        }

        /// <summary>
        /// Combined refresh menu with two fixed refresh buttons, then one submenu per sheet that
        /// has any grid, table or freestyle report.
        /// </summary>
        internal string GetAllGridsAndTablesRibbonXML()
        {
            XNamespace ns = this.GetCustomUiNamespace();
            XElement root = new XElement(ns + "menu", 
                new XAttribute("xmlns", ns), 
                AddRibbonMenuButton("mnuRefreshAllGridsAndTables", "", true), 
                AddRibbonMenuButton("mnuRefreshSheetGridsAndTables", "", true), 
                AddRibbonMenuSeparator());
            var wb = this.m_oWorkbookSet.GetWorkbook();

            foreach (Worksheet sheet in wb.Worksheets)
            {
                // A sheet with only freestyle reports still gets a submenu. Inside each submenu,
                // grids come first, then tables, then reports.
                if (sheet.Grids.Any() || sheet.Tables.Any() || sheet.FreestyleReports.Any())
                {
                    var sheetEl = new XElement(ns + "menu", 
                                               new XAttribute("id", "alltable" + sheet.GetHashCode().ToString()), 
                                               new XAttribute("label", PrepareStringForDisplay(sheet.Name)));
                    
                    // Keep the Grids
                    foreach (Grid oGrid in sheet.Grids)
                    {
                        sheetEl.Add(GetGridRibbonRefreshXml(oGrid));
                    }

                    // and the tables
                    foreach (Table oTable in sheet.Tables)
                    {
                        sheetEl.Add(GetTableRibbonRefreshXml(wb, oTable));
                    }

                    // and the Reports
                    foreach (FreestyleReport freeRep in sheet.FreestyleReports)
                    {
                        sheetEl.Add(GetFreestyleReportRibbonRefreshXml(wb,freeRep));
                    }


                    root.Add(sheetEl);
                }
            }

            return root.ToString();
        }

        /// <summary>
        /// Button id is "allgrid" plus the grid's hash code, and its label comes from
        /// GetLabelForGrid.
        /// </summary>
        private XElement GetGridRibbonRefreshXml(Grid oGrid)
        {
            return new XElement(this.GetCustomUiNamespace() + "button", 
                new XAttribute("id", "allgrid" + oGrid.GetHashCode().ToString()),
                new XAttribute("label", PrepareStringForDisplay(this.GetLabelForGrid(oGrid))),
                new XAttribute("onAction", "OnActionCallback"));
        }

        /// <summary>
        /// The workbook is passed in because the table's caption is computed against it.
        /// </summary>
        private XElement GetTableRibbonRefreshXml(TalmeVio.Excel.Model.Workbook wb , Table oTable)
        {
            return new XElement(this.GetCustomUiNamespace() + "button",
                new XAttribute("id", "alltable" + oTable.GetHashCode().ToString()),
                new XAttribute("label", PrepareStringForDisplay(oTable.GetCaption(wb))),
                new XAttribute("onAction", "OnActionCallback"));
        }

        /// <summary>
        /// Builds a refresh button for a freestyle report whose label comes from an
        /// ICaptionProvider.
        /// </summary>
        private XElement GetFreestyleReportRibbonRefreshXml(TalmeVio.Excel.Model.Workbook wb, FreestyleReport freeRep)
        {
            // The caption provider is fetched from ServiceProvider.Current on every call, so a
            // registration must exist before this menu is built.
            var captionProvider = ServiceProvider.Current.GetInstance<ICaptionProvider>();
            return new XElement(this.GetCustomUiNamespace() + "button",
                new XAttribute("id", "allfreestylereport" + freeRep.GetHashCode().ToString()),
                new XAttribute("label", PrepareStringForDisplay(captionProvider.GetCaption(freeRep))),
                new XAttribute("onAction", "OnActionCallback"));
        }

        /// <summary>
        /// The label is the grid's ToString text, with a suffix added for grids that have not been
        /// executed. For example, a grid whose ToString gives "Sales" and whose HasBeenExecuted is
        /// false gets the label "Sales [Inactive]".
        /// </summary>
        private string GetLabelForGrid(Grid oGrid)
        {
            String sLabelText = oGrid.ToString();
            if (oGrid.HasBeenExecuted == false)
            {
                sLabelText += " [Inactive]";
            }
            return sLabelText;
        }
    }
}
