/*
 * Gathers the settings for a member search on one dimension: search text, match type, an optional
 * level, the member property to compare and case sensitivity. InitMemberSearchCriteria must run
 * first, because it stores the workbook set, connection and dimension that the property list and
 * the advanced toggle rely on. In selection-item mode the text comes from an Excel range picker
 * and the level controls are hidden; otherwise a plain text box is used. The property list is
 * rebuilt whenever the level checkbox or level selection changes. Whether the advanced panel is
 * shown is kept in user settings, and the control's height is resized to match.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Resources;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public partial class MemberSearchCriteria : BaseUserControl
	{
		/// <summary>
		/// Set by InitMemberSearchCriteria; UpdateProperties and the toggle link handler
		/// dereference them.
		/// </summary>
		private WorkbookSet m_oWorkbookSet;
		private Dimension m_oDimension;
		private Data.Connection m_oConnection;
		/// <summary>
		/// Picks which provider call UpdateProperties uses to list extra properties.
		/// </summary>
		private bool m_blnSearchForSelectionItem = false;

		public MemberSearchCriteria()
		{
			InitializeComponent();

			ddlbLevel.CloseOnFirstClick = true;
		}

		/// <summary>
		/// Runs the general setup in selection-item mode first, since it clears and refills the
		/// lists, then loads the saved search's values over those defaults. The advanced panel is
		/// forced open and its toggle link hidden.
		/// </summary>
		public void InitMemberSearchCriteria(WorkbookSet wbs, Data.Connection con, Dimension dim, Search search)
		{
			InitMemberSearchCriteria(wbs, con, dim, true);
			rngSearchText.InitExcelRangePicker(wbs);
			// A range-backed text is wrapped again as a string range variable; otherwise the
			// literal search text is used.
			if (search.Texts is IRangeVariable textRange)
			{
				rngSearchText.Value = new StringRangeVariable(textRange.Range);
			}
			else
			{
				rngSearchText.Value = search.Text;
			}
			if (!string.IsNullOrEmpty(search.Property))
			{
				ddlbProperty.Text = search.Property;
			}

			panelAdvanced.Visible = true;
			linkToggleAdv.Visible = false;

			ddlbCaseSensitivity.SetSelectedItem(search.CaseSensitivity);
			SearchType = search.SearchStringType;
			ddlbProperty.SetSelectedItem(search.Property);
		}

		/// <summary>
		/// Also clears and refills all three dropdowns, so calling it again resets any choices made
		/// earlier.
		/// </summary>
		public void InitMemberSearchCriteria(WorkbookSet wbs, Data.Connection con, Dimension dim, bool SearchForSelectionItem)
		{
			m_oWorkbookSet = wbs;
			m_oConnection = con;
			m_oDimension = dim;
			rngSearchText.Visible = SearchForSelectionItem;
			txtSearchText.Visible = !SearchForSelectionItem;
			ddlbLevel.Visible = !SearchForSelectionItem;
			chkLimitLevel.Visible = !SearchForSelectionItem;
			m_blnSearchForSelectionItem = SearchForSelectionItem;

			// The order must match the index mapping in SearchType: indexes 0 to 3 are the
			// positive match types.
			ddlbType.Items.Clear();
			ddlbType.Items.Add(TextResources.GetString("searchStartsWith"));
			ddlbType.Items.Add(TextResources.GetString("searchExactMatch"));
			ddlbType.Items.Add(TextResources.GetString("searchContains"));
			ddlbType.Items.Add(TextResources.GetString("searchEndsWith"));

			// The negated types are added only when the provider supports them, so the list holds
			// either 4 or 8 items.
			if (wbs.DataEngine.GetProviderSupportsProp(con, "Not"))
			{
				ddlbType.Items.Add(TextResources.GetString("searchNotStartsWith"));
				ddlbType.Items.Add(TextResources.GetString("searchNotExactMatch"));
				ddlbType.Items.Add(TextResources.GetString("searchNotContains"));
				ddlbType.Items.Add(TextResources.GetString("searchNotEndsWith"));
			}

			// A saved negated type falls back to StartsWith when only 4 items exist.
			SearchType = wbs.UserSettings.MemberSearchType;

			// Level.
			ddlbLevel.SetOlapContext(wbs.DataEngine, m_oConnection, dim.UniqueName, wbs.UserSettings);

			// Case sensitivity.
			ddlbCaseSensitivity.Items.Clear();
			// Insensitive requires LCase and Sensitive requires StrComp. Database is always added,
			// so the fallback below always finds an item.
			if (m_oWorkbookSet.DataEngine.GetProviderSupportsProp(m_oConnection, "LCase"))
			{
				ddlbCaseSensitivity.Items.Add(DropDownWrapperItemHelper.Create(CaseSensitivities.Insensitive, TextResources.GetString("CaseSensitivities.Insensitive")));
			}
			if (m_oWorkbookSet.DataEngine.GetProviderSupportsProp(m_oConnection, "StrComp"))
			{
				ddlbCaseSensitivity.Items.Add(DropDownWrapperItemHelper.Create(CaseSensitivities.Sensitive, TextResources.GetString("CaseSensitivities.Sensitive")));
			}
			ddlbCaseSensitivity.Items.Add(DropDownWrapperItemHelper.Create(CaseSensitivities.Database, TextResources.GetString("CaseSensitivities.Database")));

			if (!ddlbCaseSensitivity.SetSelectedItem(m_oWorkbookSet.UserSettings.CaseSensitivity))
			{
				ddlbCaseSensitivity.SetSelectedItem(CaseSensitivities.Database);
			}

			// Level enablement is synced before the property list is built, because the list
			// depends on the checkbox.
			UpdateLayout();
			UpdateProperties();

			// Saved from last time.
			panelAdvanced.Visible = m_oWorkbookSet.UserSettings.SearchShowAdvanced;
			UpdateToggleLink();
		}

		/// <summary>
		/// Rebuilds the property list: the standard member properties (five if the provider
		/// supports MEMCAPPROP, otherwise caption only), followed by provider-reported properties
		/// chosen by mode, level and parent-child status.
		/// </summary>
		private void UpdateProperties()
		{
			var selectedIndex = ddlbProperty.SelectedIndex;
			ddlbProperty.Items.Clear();
			if (m_oWorkbookSet.DataEngine.GetProviderSupportsProp(m_oConnection, "MEMCAPPROP"))
			{
				ddlbProperty.Items.AddRange(new[]
				{
					DropDownWrapperItemHelper.Create("MEMBER_CAPTION", TextResources.GetString("Caption")),
					DropDownWrapperItemHelper.Create("MEMBER_UNIQUE_NAME", TextResources.GetString("UniqueName")),
					DropDownWrapperItemHelper.Create("MEMBER_KEY", TextResources.GetString("MemberKey")),
					DropDownWrapperItemHelper.Create("MEMBER_NAME", TextResources.GetString("MemberName")),
					DropDownWrapperItemHelper.Create("PARENT_UNIQUE_NAME", TextResources.GetString("ParentUniqueName"))
				});
				ddlbProperty.SelectedIndex = 0;
			}
			else
			{
				ddlbProperty.Items.Add(DropDownWrapperItemHelper.Create("MEMBER_CAPTION", TextResources.GetString("Caption")));
				ddlbProperty.SelectedIndex = 0;
			}

			// Selection-item mode lists the properties of the whole hierarchy.
			if (m_blnSearchForSelectionItem)
			{
				var Properties = m_oWorkbookSet.DataEngine.GetMemberPropertiesByHierarchy(m_oConnection, m_oDimension.UniqueName, false, false);
				ddlbProperty.Items.AddRange(GetPropertyNames(Properties));
			}
			else if (chkLimitLevel.Checked && !string.IsNullOrEmpty(ddlbLevel.UniqueName) || m_oDimension.IsParentChild)
			{
				// Since && binds tighter than ||, a parent-child dimension reaches this branch
				// even without a chosen level, and then its first hierarchy level is used.
				string levelUniqueName = ddlbLevel.UniqueName;
				if (string.IsNullOrEmpty(levelUniqueName) && m_oDimension.IsParentChild)
				{
					levelUniqueName = m_oWorkbookSet.DataEngine.GetHierLevels(m_oConnection, m_oDimension.UniqueName).First()["LEVEL_UNIQUE_NAME"];
				}
				if (!string.IsNullOrEmpty(levelUniqueName))
				{
					var properties = m_oWorkbookSet.DataEngine.GetMemberPropertiesByLevel(m_oConnection, levelUniqueName, false, false);
					ddlbProperty.Items.AddRange(GetPropertyNames(properties));
				}
			}
			else
			{
				var hierarchyPropertiesForAllLevels = m_oWorkbookSet.DataEngine.GetMemberPropertiesByHierarchyForAllLevels(m_oConnection, m_oDimension.UniqueName, false, false);
				var hierarchyProperties = m_oWorkbookSet.DataEngine.GetMemberPropertiesByHierarchy(m_oConnection, m_oDimension.UniqueName, false, false);
				// Keeps one entry for each property name that appears more than once in the
				// hierarchy list, and appends it to the all-levels list.
				var levelSpecificProperties = hierarchyProperties.GroupBy(p => p["PROPERTY_NAME"]).Where(grp => grp.Count() > 1).Select(grp => grp.First());

				hierarchyPropertiesForAllLevels = hierarchyPropertiesForAllLevels.Concat(levelSpecificProperties).ToList();
				ddlbProperty.Items.AddRange(GetPropertyNames(hierarchyPropertiesForAllLevels));
			}
			// Restores the previous position, not the property name. For example, an old index of
			// 3 survives only if the rebuilt list still has at least 4 items; otherwise index 0
			// stays.
			if (selectedIndex.Between(0, ddlbProperty.Items.Count - 1))
			{
				ddlbProperty.SelectedIndex = selectedIndex;
			}
		}

		/// <summary>
		/// Sorts by caption using the current culture, ignoring case, then wraps name and caption
		/// and drops duplicates through the wrapper comparer.
		/// </summary>
		private object[] GetPropertyNames(IEnumerable<Dictionary<string, string>> properties)
		{
			return properties
				.OrderBy(prop => prop["PROPERTY_CAPTION"], StringComparer.CurrentCultureIgnoreCase)
				.Select(prop => DropDownWrapperItemHelper.Create(prop["PROPERTY_NAME"], prop["PROPERTY_CAPTION"]))
				.Distinct(new DropDownWrapperItemEqualityComparer<string>())
				.ToArray();
		}

		private void UpdateLayout()
		{
			ddlbLevel.Enabled = chkLimitLevel.Checked;
		}

		private void chkLimitLevel_CheckedChanged(object sender, EventArgs e)
		{
			UpdateLayout();
			UpdateProperties();
		}

		private void ddlbLevel_SelectionChanged(object sender, EventArgs e)
		{
			UpdateProperties();
		}

		private void linkToggleAdv_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Flips the panel and persists the new state in one assignment.
			m_oWorkbookSet.UserSettings.SearchShowAdvanced = panelAdvanced.Visible = !panelAdvanced.Visible;
			UpdateToggleLink();
		}

		/// <summary>
		/// The height is fitted to the lowest visible element plus 6 pixels. With the designer
		/// values, the expanded height is 125 + 162 + 6 = 293 and the collapsed height is 103 + 13
		/// + 6 = 122.
		/// </summary>
		private void UpdateToggleLink()
		{
			linkToggleAdv.Text = TextResources.GetString(panelAdvanced.Visible ? "mcHideAdvanced" : "mcShowAdvanced");
			if (panelAdvanced.Visible)
			{
				Height = panelAdvanced.Top + panelAdvanced.Height + 6; // Add bottom spacing and border etc. so no scrollbar is displayed.
			}
			else
			{
				Height = linkToggleAdv.Top + linkToggleAdv.Height + 6;
			}
		}

		public string SearchText
		{
			get => txtSearchText.Text;
			set => txtSearchText.Text = value;
		}

		/// <summary>
		/// Subscribers attach only to the text box, so keys typed into the range picker do not
		/// raise this event.
		/// </summary>
		public event KeyEventHandler SearchTextKeyDown
		{
			add => txtSearchText.KeyDown += value;
			remove => txtSearchText.KeyDown -= value;
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public SearchStringTypes SearchType
		{
			get
			{
				// An index of -1 or out of range reads as StartsWith.
				switch (ddlbType.SelectedIndex)
				{
					case 0: return SearchStringTypes.StartsWith;
					case 1: return SearchStringTypes.Exact;
					case 2: return SearchStringTypes.Contains;
					case 3: return SearchStringTypes.EndsWith;
					case 4: return SearchStringTypes.NotStartsWith;
					case 5: return SearchStringTypes.NotExact;
					case 6: return SearchStringTypes.NotContains;
					case 7: return SearchStringTypes.NotEndsWith;
					default: return SearchStringTypes.StartsWith;
				}
			}
			set
			{
				// A "Not" type the provider does not offer falls back to STARTSWITH, like an
				// unknown type.
				switch (value)
				{
					case SearchStringTypes.StartsWith: ddlbType.SelectedIndex = 0; break;
					case SearchStringTypes.Exact: ddlbType.SelectedIndex = 1; break;
					case SearchStringTypes.Contains: ddlbType.SelectedIndex = 2; break;
					case SearchStringTypes.EndsWith: ddlbType.SelectedIndex = 3; break;
					case SearchStringTypes.NotStartsWith when ddlbType.Items.Count > 4: ddlbType.SelectedIndex = 4; break;
					case SearchStringTypes.NotExact when ddlbType.Items.Count > 5: ddlbType.SelectedIndex = 5; break;
					case SearchStringTypes.NotContains when ddlbType.Items.Count > 6: ddlbType.SelectedIndex = 6; break;
					case SearchStringTypes.NotEndsWith when ddlbType.Items.Count > 7: ddlbType.SelectedIndex = 7; break;
					default: ddlbType.SelectedIndex = 0; break;
				}
			}
		}

		public bool LimitLevel => chkLimitLevel.Checked;

		public string LevelUniqueName => ddlbLevel.UniqueName;

		/// <summary>
		/// Returns the wrapped property name such as MEMBER_CAPTION, not the displayed caption.
		/// </summary>
		public string SearchProperty => ddlbProperty.GetSelectedValue<string>();

		public CaseSensitivities CaseSensitivity => ddlbCaseSensitivity.GetSelectedValue<CaseSensitivities>();

		/// <summary>
		/// Meaningful in selection-item mode; SearchText reads the text box used in the other mode.
		/// </summary>
		public IVariable<string> SearchTextValue => rngSearchText.Value;

		/// <summary>
		/// Reapplies the height and link text each time visibility changes.
		/// </summary>
		private void MemberSearchCriteria_VisibleChanged(object sender, EventArgs e)
		{
			UpdateToggleLink();
		}

		private void flowLayoutPanel1_Layout(object sender, LayoutEventArgs e)
		{
			// Stretches every child to the panel width less 10 pixels, so the stacked controls
			// follow resizing.
			foreach (Control oControl in flowLayoutPanel1.Controls)
			{
				oControl.Width = flowLayoutPanel1.Width - 10;
			}
		}
	}
}
