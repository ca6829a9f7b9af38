/*
 * Builds the Office custom UI XML for the favourites menu, the per-connection view submenus and
 * several Norsano-labelled ribbon groups, and declares the small holder types the Menu class uses
 * for menu context and items. UpdateFavourites reads the favourites from user settings into
 * m_oAllFavourites, grouped by connection caption. GetFavouritesRibbonXML turns those groups into
 * submenus, so the dictionary must be filled before it runs. Each connection whose provider
 * reports "VIEWS" gets a dynamicMenu whose id carries the connection id, and GetDynamicMenuContent
 * expects ids of that form when it lists the views. The Norsano group builders each return one
 * ribbon group made from the shared ribbon helper methods and user-setting flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using TalmeVio.View.DataView;

namespace TalmeVio.Excel.Addin
{
	public partial class Menu : IDisposable
	{
		/// <summary>Lets go of the command-bar items, popups and right-click entries this menu holds.</summary>
		public void Dispose()
		{
			// Clearing empties the lists but does not drop them, and the null-conditional calls
			// let Dispose run even when a list was never created.
			m_oAllMenuItems?.Clear();
			m_oPopupMenuItems?.Clear();
			m_oRightClickGridItems?.Clear();
		}

		/// <summary>
		/// Returns the favourites menu as a customUI string: one submenu per favourite group, one
		/// dynamic submenu per view-capable connection, then a fixed tail of buttons. It iterates
		/// m_oAllFavourites directly, so that field must already be set.
		/// </summary>
		public string GetFavouritesRibbonXML()
		{
			XNamespace ns = GetCustomUiNamespace();
			XElement root = new XElement(ns + "menu",
				new XAttribute("xmlns", ns));
			foreach (KeyValuePair<string, List<PublishedFile>> favouriteGroup in this.m_oAllFavourites)
			{
				// The group label comes from the first grid's report connection, else the first
				// table's query connection, else the dictionary key itself; a group holding a grid
				// and a table takes the grid's caption.
				PublishedGrid publishedGrid = favouriteGroup.Value.OfType<PublishedGrid>().FirstOrDefault<PublishedGrid>();
				PublishedTable publishedTable = favouriteGroup.Value.OfType<PublishedTable>().FirstOrDefault<PublishedTable>();
				string groupCaption = ((publishedGrid != null) ? ObjectDescriptionHelper.GetConnectionCaption(publishedGrid.Grid.Report, false) : ((publishedTable != null) ? ObjectDescriptionHelper.GetConnectionCaption(publishedTable.Table.Query, false) : favouriteGroup.Key));
				// Group and button ids are the prefix "fav" plus a hash code, so each element in
				// this XML gets its own id without a naming scheme.
				XElement groupMenu = new XElement(ns + "menu", new object[]
				{
					new XAttribute("id", "fav" + favouriteGroup.GetHashCode().ToString()),
					new XAttribute("label", PrepareStringForDisplay(groupCaption)),
					new XAttribute("image", "mnuInsertGrid")
				});
				// Every favourite becomes one button labelled with its publication name. All
				// buttons share OnActionCallback, which has only the id to tell them apart.
				object[] buttons = (from fav in favouriteGroup.Value
					select new XElement(ns + "button", new object[]
					{
						new XAttribute("id", "fav" + fav.GetHashCode().ToString()),
						new XAttribute("label", PrepareStringForDisplay(fav.PublicationInfo.Name)),
						new XAttribute("onAction", "OnActionCallback")
					})).ToArray<XElement>();
				groupMenu.Add(buttons);
				root.Add(groupMenu);
			}
			// Only connections whose provider reports support for "VIEWS" get a submenu. The
			// others are left out of the XML.
			foreach (Connection connection in
				from c in this.m_oWorkbookSet.GetWorkbook().Connections
				where this.m_oWorkbookSet.DataEngine.GetProviderSupportsProp(c, "VIEWS")
				select c)
			{
				// The id is "tm1" plus the connection id in invariant digits, so connection 12
				// gives "tm112", which GetDynamicMenuContent parses back to 12. The items are
				// filled later through the getContent callback.
				XElement viewsMenu = new XElement(ns + "dynamicMenu", new object[]
				{
					new XAttribute("id", "tm1" + connection.Id.ToString(CultureInfo.InvariantCulture)),
					new XAttribute("label", PrepareStringForDisplay(ObjectDescriptionHelper.GetConnectionCaption(connection, true, true))),
					new XAttribute("getContent", "GetMenuContent"),
					new XAttribute("image", "mnuInsertGrid")
				});
				root.Add(viewsMenu);
			}
			// XElement.Add ignores null content, so when relational connections are not allowed
			// the published SQL queries button is simply absent.
			root.Add(new object[]
			{
				AddRibbonMenuButton("mnuWebFavs", "", true),
				AddRibbonMenuSeparator(),
				WhiteLabelController.CanUseRelationalConnections(this.m_oWorkbookSet.LicenseCheck.WhiteLabelType) ? AddRibbonMenuButton("mnuPublishedSqlQueries", "", true) : null,
				AddRibbonMenuButton("mnuWebOpenTemplate", "", true),
				AddRibbonMenuSeparator(),
				AddRibbonMenuButton("mnuManageFavs", "", true, true)
			});
			return root.ToString();
		}

		/// <summary>
		/// Builds the item list for one dynamic submenu. Only ids with the "tm1" prefix produce
		/// buttons, and any other id yields an empty menu element.
		/// </summary>
		internal string GetDynamicMenuContent(string id)
		{
			XNamespace ns = GetCustomUiNamespace();
			XElement root = new XElement(ns + "menu",
				new XAttribute("xmlns", ns));
			if (id.StartsWith("tm1"))
			{
				// After the prefix is stripped the rest must be an integer, otherwise int.Parse
				// throws a FormatException.
				int tm1Id = int.Parse(id.Replace("tm1", ""), CultureInfo.InvariantCulture);
				Connection connection = this.m_oWorkbookSet.GetWorkbook().Connections[tm1Id];
				if (connection != null)
				{
					// Views are sorted by caption in the current culture, ignoring case. Each view
					// dictionary must hold both "VIEW_CAPTION" and "VIEW_NAME", or the indexer
					// throws.
					foreach (Dictionary<string, string> viewInfo in this.m_oWorkbookSet.DataEngine.GetViews(connection).OrderBy(v => v["VIEW_CAPTION"], StringComparer.CurrentCultureIgnoreCase))
					{
						// The button tag carries the connection id, so the action handler can find
						// the connection again. The id is made from the view name's hash.
						root.Add(new XElement(ns + "button", new object[]
						{
							new XAttribute("id", "tm1view" + viewInfo["VIEW_NAME"].GetHashCode().ToString()),
							new XAttribute("label", viewInfo["VIEW_CAPTION"]),
							new XAttribute("tag", connection.Id.ToString()),
							new XAttribute("onAction", "OnActionCallback")
						}));
					}
				}
			}
			return root.ToString();
		}

		/// <summary>
		/// Rebuilds m_oAllFavourites from UserSettings.Favourites. Favourites are regrouped by the
		/// caption of their connection, not by the settings' own collection keys.
		/// </summary>
		internal void UpdateFavourites()
		{
			// The safe-locale scope covers the whole rebuild and ends when the using block is
			// disposed.
			using (ExcelSafeLocale.BeginSafeLocale())
			{
				// The dictionary is reused when it exists. Its case-insensitive comparer makes
				// captions that differ only in case share one group.
				if (this.m_oAllFavourites == null)
				{
					this.m_oAllFavourites = new Dictionary<string, List<PublishedFile>>(StringComparer.CurrentCultureIgnoreCase);
				}
				else
				{
					this.m_oAllFavourites.Clear();
				}
				// Tracks which collection keys have been seen; a new key adds to the list under its
				// caption, starting one when there is none yet.
				Dictionary<string, Menu.SubMenuInfo> seenCollectionKeys = new Dictionary<string, Menu.SubMenuInfo>();
				foreach (KeyValuePair<string, List<PublishedFile>> favouriteCollection in this.m_oWorkbookSet.UserSettings.Favourites)
				{
					foreach (PublishedFile publishedFile in favouriteCollection.Value)
					{
						ITableQuery tableQuery;
						// Anything that is not a PublishedGrid is cast to PublishedTable, so any
						// other PublishedFile subtype would throw an InvalidCastException here.
						if (publishedFile is PublishedGrid)
						{
							tableQuery = ((PublishedGrid)publishedFile).Grid.Report;
						}
						else
						{
							tableQuery = ((PublishedTable)publishedFile).Table.Query;
						}
						string favouriteCollectionKey = UserSettings.GetFavouriteCollectionKey(tableQuery);
						string connectionCaption = this.GetConnectionCaption(tableQuery);
						// Favourites with a null or empty publication name are skipped and never
						// reach the menu.
						if (!string.IsNullOrEmpty(publishedFile.PublicationInfo.Name))
						{
							Menu.SubMenuInfo subMenuInfo;
							if (!seenCollectionKeys.TryGetValue(favouriteCollectionKey, out subMenuInfo))
							{
								seenCollectionKeys.Add(favouriteCollectionKey, subMenuInfo);
								List<PublishedFile> captionFavourites;
								// A list already stored under this caption is reused, so collection
								// keys with the same caption share one group.
								if (!this.m_oAllFavourites.TryGetValue(connectionCaption, out captionFavourites))
								{
									captionFavourites = new List<PublishedFile>();
									this.m_oAllFavourites[connectionCaption] = captionFavourites;
								}
								captionFavourites.Add(publishedFile);
							}
							else
							{
								// A later favourite with a key already seen is appended through
								// the indexer to the list stored under its caption.
								this.m_oAllFavourites[connectionCaption].Add(publishedFile);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Passes the query straight to ObjectDescriptionHelper and adds nothing of its own.
		/// </summary>
		private string GetConnectionCaption(ITableQuery qry)
		{
			return ObjectDescriptionHelper.GetConnectionCaption(qry);
		}

		/// <summary>
		/// The connect group holds one split button: the two fixed connection commands followed by
		/// any extension items registered under "connections".
		/// </summary>
		private XElement GetNorsanoConnectGroup()
		{
			XElement ribbonGroup = CreateGroup("ConnectGroup", TextResources.GetString("mnugroupConnectGroup_Norsano"));
			List<string> connectionItems = new List<string> { "mnuManageConnections", "mnuClearDataEngineCache" };
			connectionItems.AddRange(this.GetExtensionItems("connections"));
			ribbonGroup.Add(AddRibbonSplitButton("btngrpConnections", true, "mnugrpConnections", true, true, null, connectionItems.ToArray()));
			return ribbonGroup;
		}

		/// <summary>
		/// The insert group holds grid and table buttons, a slicer split button, and a formula
		/// popup with the three link-insert commands.
		/// </summary>
		private XElement GetNorsanoInsertGroup()
		{
			XElement ribbonGroup = CreateGroup("AddElements", TextResources.GetString("mnugroupInsertGroup_Norsano"));
			ribbonGroup.Add(new object[]
			{
				AddRibbonButton("mnuInsertGrid", null, null, true, true),
				AddRibbonButton("mnuInsertTable", null, null, true, true),
				AddRibbonSplitButton("btngroupSlicers", true, "mnugroupSlicers", true, true, null, new string[]
				{
					"mnuInsertComboBox", "mnuInsertSlicerSQL", "mnuInsertSlicerExcel", null, "mnuWorkbookSlicers", "mnuSlicerList", null, "mnuInsertPager"
				})
			});
			// The formula popup is created first and its three menu buttons are added afterwards,
			// before the popup goes into the group.
			XElement formulaMenu = AddRibbonPopupMenu("insertformula", "Formula", false, true, true, true, false, TextResources.GetString("insertformula_Norsano"), true, null, false, null);
			formulaMenu.Add(new object[]
			{
				AddRibbonMenuButton("mnuInsertXL3Link", null, true, true, false, false),
				AddRibbonMenuButton("mnuInsertXL3WebReportLink", null, true, true, false, false),
				AddRibbonMenuButton("mnuInsertPictureLink", null, true, true, false, false)
			});
			ribbonGroup.Add(formulaMenu);
			return ribbonGroup;
		}

		/// <summary>
		/// The visualise group holds small-multiple and in-cell chart split buttons, single insert
		/// buttons, and an "other visuals" popup.
		/// </summary>
		private XElement GetNorsanoVisualiseGroup()
		{
			XElement ribbonGroup = CreateGroup("VisualiseGroup", TextResources.GetString("mnuGroupVisualise_Norsano"));
			ribbonGroup.Add(new object[]
			{
				AddRibbonSplitButton("btngroupSmallMultiple", true, "mnuInsertSmallMultiple", true, true, null, new string[] { "mnuInsertSmallMultipleSubItem", "mnuInsertSmallMultipleSQL", "mnuInsertSmallMultipleExcel" }),
				AddRibbonButton("mnuInsertScollableViewport", null, null, true, true),
				AddRibbonButton("mnuInsertRiskMap", null, null, true, true),
				AddRibbonSplitButton("btnInsertInCellChart", true, "mnuInsertInCellChart", true, true, null, new string[]
				{
					"mnuInsertInCell1", "mnuInsertInCell2", "mnuInsertInCell13", "mnuInsertInCell3", "mnuInsertInCell4", "mnuInsertInCell9", null, "mnuInsertInCell5", "mnuInsertInCell12", "mnuInsertInCell6", "mnuInsertInCell7", "mnuInsertInCell8",
					"mnuInsertInCell14", null, "mnuInsertInCell10", "mnuInsertInCell11", null, "mnuInsertIncell15"
				}),
				AddRibbonButton("mnuDashboardSheet", "", null, true, true)
			});
			// In this popup only the map entry passes UserSettings.CanMap where every other entry
			// passes true, so map availability follows that setting.
			XElement otherVisualsMenu = AddRibbonPopupMenu("mnuOtherVisuals", null, false, true, true, true, false, TextResources.GetString("mnuOtherVisuals"), false, null, false, null);
			otherVisualsMenu.Add(new object[]
			{
				AddRibbonMenuButton("mnuInsertPagedViewport", "", true, true),
				AddRibbonMenuButton("mnuInsertScollableViewportWithTrigger", "", true, true),
				AddRibbonMenuButton("mnuInsertMap", "", true, this.m_oWorkbookSet.UserSettings.CanMap),
				AddRibbonMenuButton("mnuInsertTreemap", "", true, true),
				AddRibbonMenuButton("mnuRepeater", "", true, true),
				AddRibbonMenuButton("mnuInsertCommentFrame", "", true, true),
				AddRibbonMenuButton("mnuInsertWidget", "", true, true),
				AddRibbonMenuButton("mnuPowerBIReport", "", true, true),
				AddRibbonMenuSeparator()
			});
			ribbonGroup.Add(otherVisualsMenu);
			return ribbonGroup;
		}

		/// <summary>
		/// The web group holds publish, manage, schedule and aspects controls. Several of them
		/// depend on user permissions.
		/// </summary>
		private XElement GetNorsanoWebGroup()
		{
			XElement ribbonGroup = CreateGroup("Web", TextResources.GetString("mnugroupWeb"));
			// The publish item list keeps this order: a leading null entry, the template, the SQL
			// query only when CanDesignSQL is set, then the connection.
			List<string> publishItems = new List<string>();
			publishItems.Add(null);
			publishItems.Add("mnuWebPublishTemplate");
			if (this.m_oWorkbookSet.UserSettings.CanDesignSQL)
			{
				publishItems.Add("mnuPublishSqlQuery");
			}
			publishItems.Add("mnuPublishConnection");
			// Both mnuPublish and the mnuPublishItems popup receive CanPublish, while the manage
			// and schedule popups pass true in that position.
			ribbonGroup.Add(new object[]
			{
				AddRibbonButton("mnuPublish", null, null, true, true, this.m_oWorkbookSet.UserSettings.CanPublish, false),
				AddRibbonPopupMenu("mnuManageWeb", TextResources.GetString("mnuManageWeb"), false, true, true, true, false, TextResources.GetString("mnuManageWeb"), true, null, false, new string[]
				{
					"mnuAddWebParameter", "mnuWebParameters"
				}),
				AddRibbonPopupMenu("mnuPublishItems", null, false, true, false, this.m_oWorkbookSet.UserSettings.CanPublish, false, null, false, null, false, publishItems.ToArray()),
				AddRibbonPopupMenu("mnuScheduleItems", null, false, true, false, true, false, null, false, null, false, new string[]
				{
					"mnuAlerts", "mnuScheduling"
				})
			});
			// The aspects split button is built as raw XML in the customUI namespace. It holds the
			// manage-aspects button and then a popup whose single entry is the dynamic aspect
			// list.
			XElement aspectsSplitButton = new XElement(GetCustomUiNamespace() + "splitButton",
				new object[]
				{
					new XAttribute("id", "mnuAspects"),
					new XAttribute("size", "normal"),
					AddRibbonButton("mnuManageAspects", null, null, false, true)
				});
			XElement aspectsMenu = AddRibbonPopupMenu("mnuManageAspects_mnu", TextResources.GetString("mnuManageAspects"), false, false, false, true, false, null, false, null, false, null);
			aspectsMenu.Add(AddRibbonDynamicMenu("mnuAspectList", TextResources.GetString("mnuAspectList"), false));
			aspectsSplitButton.Add(aspectsMenu);
			ribbonGroup.Add(aspectsSplitButton);
			return ribbonGroup;
		}

		/// <summary>
		/// The manage group holds the calculations button, the format gallery and a "more" popup of
		/// management commands.
		/// </summary>
		private XElement GetNorsanoManageGroup()
		{
			XElement ribbonGroup = CreateGroup("Manage", TextResources.GetString("mnugroupManage"));
			ribbonGroup.Add(AddRibbonButton("mnuManageCalcs", "", "MA", true, true));
			XNamespace customUiNamespace = GetCustomUiNamespace();
			// The gallery is filled through callbacks: Office asks OnRibbonBookStyleItemCount,
			// ItemImage and ItemLabel for its items, lays them out in two columns, and reports
			// clicks to OnRibbonBookStyleAction.
			ribbonGroup.Add(new XElement(customUiNamespace + "gallery",
				new object[]
				{
					new XAttribute("id", "mnuFormatGallery"),
					new XAttribute("label", TextResources.GetString("mnuFormatGallery")),
					new XAttribute("image", "mnuFormatGallery_Norsano"),
					new XAttribute("size", "large"),
					new XAttribute("columns", 2),
					new XAttribute("onAction", "OnRibbonBookStyleAction"),
					new XAttribute("getEnabled", "OnRibbonButtonGetEnabled"),
					new XAttribute("getItemCount", "OnRibbonBookStyleItemCount"),
					new XAttribute("getItemImage", "OnRibbonBookStyleItemImage"),
					new XAttribute("getItemLabel", "OnRibbonBookStyleItemLabel")
				}));
			// Within this popup only the writeback entry takes a user setting, CanUseWriteback.
			// The other entries pass true.
			XElement moreMenu = AddRibbonPopupMenu("mnugroupManage", TextResources.GetString("mnugroupManage"), false, true, true, true, false, TextResources.GetString("mnugroupMore"), true, null, false, null);
			moreMenu.Add(new object[]
			{
				AddRibbonMenuButton("mnuManageGridLinks", "", true, true, false, false),
				AddRibbonMenuButton("mnuManageWriteback", "", true, this.m_oWorkbookSet.UserSettings.CanUseWriteback, false, false),
				AddRibbonMenuButton("mnuManageFavs", "", true, true, false, false),
				AddRibbonMenuButton("mnuManageFlexReporting", "", true, true, false, false),
				AddRibbonMenuButton("mnuManageCubeAliases", "", false, true, false, false),
				AddRibbonMenuButton("mnuAuditWorkbook", "", false, true, false, false),
				AddRibbonMenuButton("mnuWebDepends", "", false, true, false, false),
				AddRibbonMenuButton("mnuBulkEdit", "", false, true, false, false),
				AddRibbonMenuButton("mnuInsertBusinessRuleSheet", "", false, true, false, false),
				AddRibbonMenuSeparator(),
				AddRibbonMenuButton("mnuEnterDesign", "", false, true, false, false)
			});
			ribbonGroup.Add(moreMenu);
			return ribbonGroup;
		}

		/// <summary>
		/// The refresh group holds the all-grids-and-tables dynamic menu and two refresh buttons.
		/// </summary>
		private XElement GetNorsanoRefreshGroup()
		{
			XElement ribbonGroup = CreateGroup("Refresh", TextResources.GetString("mnugroupRefresh"));
			ribbonGroup.Add(new object[]
			{
				AddRibbonDynamicMenu("mnuAllGridsAndTables", TextResources.GetString("mnuAllGridsAndTables_Ribbon"), true),
				AddRibbonButton("mnuRefreshFormula", "", "RF", false, true),
				AddRibbonButton("mnuRefreshSelection", "", "RS", false, true)
			});
			return ribbonGroup;
		}

		/// <summary>
		/// The last three entries of the tools group come from GetRibbonScriptButton,
		/// GetRibbonOptionsMenu and GetRibbonUnsortedMenu.
		/// </summary>
		private XElement GetNorsanoToolsGroup()
		{
			XElement ribbonGroup = CreateGroup("Tools", TextResources.GetString("mnugroupTools"));
			ribbonGroup.Add(new object[]
			{
				AddRibbonButton("mnuUnblacklistWorkbook", "", "", true, true, true, false, true),
				AddRibbonButton("mnuToggleTaskPane", "", "", true, true),
				AddRibbonButton("mnuToggleWorkbookSlicers", "", "", true, true),
				this.GetRibbonScriptButton(),
				this.GetRibbonOptionsMenu(),
				this.GetRibbonUnsortedMenu()
			});
			return ribbonGroup;
		}

		/// <summary>
		/// Carries what is known about the place a menu was opened for: the grid, table, freestyle
		/// report or formula involved, and flags for the kind of cell.
		/// </summary>
		private class MenuCreationContext
		{
			public bool InFreestyleReport
			{
				get
				{
					return this.FreestyleReport != null;
				}
			}

			/// <summary>
			/// Resolves the connection in a fixed priority: grid report, then table query, then
			/// freestyle report, and finally a connection id read from the formula text. It returns
			/// null when none applies.
			/// </summary>
			public Connection Connection
			{
				get
				{
					if (this.Grid != null)
					{
						return this.Grid.Report.Connection;
					}
					if (this.Table != null)
					{
						return this.Table.Query.Connection;
					}
					if (this.FreestyleReport != null)
					{
						return this.FreestyleReport.Connection;
					}
					// The id is the trimmed text between the first '(' after "xl3" and the next
					// comma. For "=xl3f( 7 ,x)" the text " 7 " parses to 7 and Connections[7] is
					// returned. With no comma or no integer it falls through to null.
					if (!string.IsNullOrEmpty(this.Formula))
					{
						int xl3Index = this.Formula.IndexOf("xl3", StringComparison.CurrentCultureIgnoreCase);
						if (xl3Index > -1)
						{
							int openParenIndex = this.Formula.IndexOf('(', xl3Index);
							if (openParenIndex > -1)
							{
								int commaIndex = this.Formula.IndexOf(",", openParenIndex);
								int connectionId;
								if (commaIndex > -1 && int.TryParse(this.Formula.Substring(openParenIndex + 1, commaIndex - openParenIndex - 1).Trim(), out connectionId))
								{
									// This path reads Workbook, so that field must be set when
									// only a formula is known.
									return this.Workbook.Connections[connectionId];
								}
							}
						}
					}
					return null;
				}
			}

			public PictureLink PictureLink { get; internal set; }

			public TalmeVio.Excel.Model.Workbook Workbook;

			public TalmeVio.Excel.Model.Range TargetRange;

			public TalmeVio.Model.Grid Grid;

			public string Formula;

			public bool FilterMember;

			public bool RowMember;

			public bool ColumnMember;

			public bool Data;

			public bool IsClientCalculation;

			public bool IsSparkChartMember;

			public bool IsNonMember;

			public bool IsDimLabel;

			public bool IsAxisCommentCell;

			public bool IsFlexReport;

			public bool FlexMember;

			public bool FlexFilterMember;

			public TalmeVio.Model.Table Table;

			public bool InTable;

			public bool InSqlTable;

			public bool InTableHeader;

			public bool InTableData;

			public bool InTableWhere;

			public QueryGenerator QueryGenerator;

			public bool InQueryGenerator;

			public FreestyleReport FreestyleReport;

			public InCellChart InCellChart;

			public bool Member;

			/// <summary>
			/// -1 marks that no dimension or member index has been set. Section and SubSection
			/// start at None and Axis starts at Filters.
			/// </summary>
			public int DimensionIndex = -1;

			public int MemberIndex = -1;

			public GridFormatType Section = GridFormatType.None;

			public GridFormatType SubSection = GridFormatType.None;

			public Axes Axis = Axes.Filters;

			public bool InDatabaseWorksheetTable;

			public TalmeVio.Data.ReportDefinition.Dimension Dimension;
		}

		/// <summary>
		/// Holds the values to push onto a command-bar button. Visible and Enabled start as true,
		/// and a caller clears them when needed.
		/// </summary>
		private class MenuItemCreationInfo
		{
			public string Tag { get; set; }

			public string Parameter { get; set; }

			public bool Visible { get; set; }

			public bool Enabled { get; set; }

			public string Caption { get; set; }

			public MenuItemCreationInfo(string tag, string parameter, string caption)
			{
				this.Tag = tag;
				this.Parameter = parameter;
				this.Visible = true;
				this.Enabled = true;
				this.Caption = caption;
			}

			/// <summary>
			/// Copies all five values onto the given button in one call, overwriting whatever it
			/// showed before.
			/// </summary>
			internal void UpdateMenuItem(CommandBarButton oMenItem)
			{
				oMenItem.Tag = this.Tag;
				oMenItem.Parameter = this.Parameter;
				oMenItem.Visible = this.Visible;
				oMenItem.Enabled = this.Enabled;
				oMenItem.Caption = this.Caption;
			}
		}

		/// <summary>
		/// Wraps either a customUI element or a command-bar popup. Only the two public constructors
		/// set a value, and each sets just one of them.
		/// </summary>
		private class SubMenuInfo
		{
			public XElement CustomUiElement { get; private set; }

			public CommandBarPopup CommandBarPopup { get; private set; }

			private SubMenuInfo()
			{
			}

			public SubMenuInfo(XElement customUiElement)
			{
				this.CustomUiElement = customUiElement;
			}

			public SubMenuInfo(CommandBarPopup commandBarPopup)
			{
				this.CommandBarPopup = commandBarPopup;
			}

			/// <summary>
			/// The objects must share the same runtime type. They then count as equal when either
			/// wrapped reference matches.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj == null || base.GetType() != obj.GetType())
				{
					return false;
				}
				Menu.SubMenuInfo subMenuInfo = (Menu.SubMenuInfo)obj;
				return this.CustomUiElement == subMenuInfo.CustomUiElement || this.CommandBarPopup == subMenuInfo.CommandBarPopup;
			}

			/// <summary>
			/// The hash comes from whichever wrapped object is set, checking the customUI element
			/// first. It falls back to the object hash when neither is set.
			/// </summary>
			public override int GetHashCode()
			{
				if (this.CustomUiElement != null)
				{
					return this.CustomUiElement.GetHashCode();
				}
				if (this.CommandBarPopup != null)
				{
					return this.CommandBarPopup.GetHashCode();
				}
				return base.GetHashCode();
			}
		}

		/// <summary>
		/// Wraps either a customUI element or a command-bar button. Each constructor sets only one
		/// of them.
		/// </summary>
		private class MenuItemInfo
		{
			public XElement CustomUiElement { get; private set; }

			public CommandBarButton CommandBarButton { get; private set; }

			public MenuItemInfo(XElement customUiElement)
			{
				this.CustomUiElement = customUiElement;
			}

			public MenuItemInfo(CommandBarButton commandBarButton)
			{
				this.CommandBarButton = commandBarButton;
			}
		}

		private class ComboItem
		{
			/// <summary>
			/// With one argument the same string serves as both id and label.
			/// </summary>
			public ComboItem(string idAndLabel)
			{
				this.Id = (this.Label = idAndLabel);
			}

			public ComboItem(string id, string label)
			{
				this.Id = id;
				this.Label = label;
			}

			public string Id { get; }

			public string Label { get; }
		}
	}
}
