/*
 * A WinForms user control that shows a member selection as a drop-down caption and lets the user
 * change how members are chosen from one hierarchy. InitMemberSelectionDDLB stores the workbook,
 * connection, dimension and the selection being edited, and UpdateSelectionText renders the
 * caption. Each time the menu opens, UpdateDDLB rebuilds every option from the data engine's level
 * metadata, and each option carries a MemberSelection in its Tag. Clicks and dialogs either hand
 * that tag to SelectionChanged or edit the stored selection in place, then raise
 * MemberSelectionChanged and refresh the caption.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.ReportDefinition.CustomMembers;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Properties;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View.Tabular;
using TalmeVio.ViewModel.Forms;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public partial class MemberSelectionTypeDDLB : UserControl
	{
		/// <summary>
		/// Set in the constructor to every MemberSelectionType except the four rejected by
		/// IsDefaultAllowedSelectionType; UpdateDDLB works on a copy, so its additions never change
		/// this list.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public List<MemberSelectionType> ValidSelectionTypes { get; set; }

		/// <summary>
		/// Holds a copy made by InitMemberSelectionDDLB; after that, SelectionChanged replaces it
		/// with whichever selection the user picked, which may be a menu item's Tag object rather
		/// than the edited selection.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public MemberSelection SelectedItem { get; set; }

		/// <summary>
		/// Controls whether or not to allow the editing of the number format for the member. Measures only.
		/// </summary>
		/// <see cref="FormatMemberForm">The form that this control shows when when this is set to true.</see>
		[DefaultValue(true)]
		public bool ShowMeasureNumberFormatting
		{
			get => _ShowMeasureNumberFormatting;
			set
			{
				_ShowMeasureNumberFormatting = value;
				// Repaints at once so the browse button's visibility follows the new value.
				UpdateSelectionText();
			}
		}

		/// <summary>
		/// Raised by SelectionChanged after SelectedItem has been updated, so handlers can read the
		/// new value.
		/// </summary>
		public event EventHandler MemberSelectionChanged;

		/// <summary>
		/// Cached ancestor tooltip text: null means not yet built, and an empty string means there
		/// were no ancestors. Only the hover handler reads or writes it.
		/// </summary>
		private string m_strAncestors = null;

		private MemberSelection m_oEditMemSel;
		private WorkbookSet m_oWorkbookSet;
		private Workbook m_oWorkbook;
		private Connection m_oConnection;
		private string m_strDimension;
		private bool _ShowMeasureNumberFormatting = true; //Don't break backwards comptibility in person showing the toolbox
		private bool m_blnAllowMicrochart;
		private bool m_blnIsMeasure;
		private bool m_blnMeasuresMultiLevel;
		/// <summary>
		/// Level number of the base member as reported by the data engine, or -1 when it is unknown
		/// or when the item is a CurrentMember.
		/// </summary>
		private int m_nMemberLevel;

		/// <summary>
		/// Level rows below the base member, ordered by LEVEL_NUMBER; every row is read through its
		/// LEVEL_CAPTION key.
		/// </summary>
		private List<Dictionary<string, string>> m_oLevels;

		public MemberSelectionTypeDDLB()
		{
			InitializeComponent();

			// Builds the default list from every enum value, dropping the custom and pop-up types.
			ValidSelectionTypes = System.Enum.GetValues(typeof(MemberSelectionType)).Cast<MemberSelectionType>().Where(IsDefaultAllowedSelectionType).ToList();

			//Hi Dpi support for UI Elements
			if (WorkbookSet.VeryHighDpi)
			{
				// Swaps in the larger arrow image when the workbook set reports a very high DPI.
				butDropdown.Image = Properties.Resources.dropdown_24;
			}
		}

		/// <summary>
		/// Custom, CustomNoDefault, CustomChart and Pop_Up are left out; UpdateDDLB adds
		/// CustomNoDefault back for custom items.
		/// </summary>
		private bool IsDefaultAllowedSelectionType(MemberSelectionType type)
		{
			switch (type)
			{
				case MemberSelectionType.Custom:
				case MemberSelectionType.CustomNoDefault:
				case MemberSelectionType.CustomChart:
				case MemberSelectionType.Pop_Up:
					return false;
			}
			return true;
		}

		/// <summary>
		/// Drops the whole editing context; with m_oEditMemSel null, UpdateSelectionText empties
		/// the caption.
		/// </summary>
		public void Clear()
		{
			m_oConnection = null;
			m_oWorkbookSet = null;
			m_oWorkbook = null;
			m_strDimension = null;
			m_oEditMemSel = null;

			if(m_oLevels != null)
			{
				m_oLevels.Clear();
			}

			SelectedItem = null;
			UpdateSelectionText();
		}

		private void SelectionChanged(MemberSelection oMemSel)
		{
			// Set before the event fires so that listeners see the new selection.
			SelectedItem = oMemSel;
			if(MemberSelectionChanged != null)
				MemberSelectionChanged(this, new EventArgs());
		}

		/// <summary>
		/// Updates the ddlb text to display the selected option.
		/// </summary>
		private void UpdateSelectionText(MemberSelection memSel = null)
		{
			// Callers pass a freshly picked selection to show it before m_oEditMemSel reflects it;
			// otherwise the edited selection is rendered.
			if(memSel == null)
			{
				memSel = m_oEditMemSel;
			}

			if(memSel == null)
			{
				butBaseMenu.Text = string.Empty;
				return;
			}

			var selectionType = memSel.SelectionType;
			// The resource string for a type is a format pattern: {0} takes the member caption and
			// {1} the offset value, both filled in further down.
			var strType = TextResources.GetString(selectionType.ToString());
			var format = TextResources.GetString(selectionType.ToString());
			if(memSel.Item is MicroChartMember)
			{
				// For in-cell charts the caption names the chart's value member, and the generic
				// chart caption is used when none can be resolved.
				var memSelMember = GetMCMember();

				butBrowse.Visible = true;
				tipBrowse.SetToolTip(butBrowse, TextResources.GetString("Format InCell Chart"));

				if(memSelMember != null)
				{
					butBaseMenu.Text = string.Format(TextResources.GetString("mcMemberCaptionFormat"),
						memSelMember.GetCaption(m_oWorkbook));
				}
				else
					butBaseMenu.Text = TextResources.GetString("mcMemberCaption");
			}
			else
			{
				if(selectionType == MemberSelectionType.RelativeLevel || selectionType == MemberSelectionType.RelativeLevelRange)
				{
					// Levels are fetched lazily and cached until InitMemberSelectionDDLB or Clear
					// empties the list.
					if(m_oLevels == null || m_oLevels.Count == 0)
						GetLevels(memSel.Item);

					// Converts an absolute level number into an index into m_oLevels. For example,
					// with the member on level 1 and Offset 2, the index is 2 - 1 - 1 = 0, the
					// first level below the member; an index outside the list shows the raw offset
					// number instead.
					var member_level_count = memSel.Offset.Value - m_nMemberLevel - 1;
					if(m_oLevels.Count > member_level_count && member_level_count >= 0)
						format = strType + " " + m_oLevels[member_level_count]["LEVEL_CAPTION"];
					else
						format = strType + " " + memSel.Offset.Value;

					if(selectionType == MemberSelectionType.RelativeLevelRange)
					{
						var member_level2_count = memSel.Offset2.Value - m_nMemberLevel - 1;
						if(m_oLevels.Count > member_level2_count && member_level2_count >= 0)
							format += " - " + m_oLevels[member_level2_count]["LEVEL_CAPTION"];
						else
							format += " - " + memSel.Offset2.Value;
					}
				}

				// NTop and NBottom wrap the type pattern in the count pattern, so the result still
				// contains {0} and {1}.
				if(selectionType == MemberSelectionType.NTop || selectionType == MemberSelectionType.NBottom)
				{
					format = string.Format(TextResources.GetString("nMembersFormat"), format);
				}

				// Offset.Value must be non-null here for every type, because it is read even when
				// the pattern ignores it.
				butBaseMenu.Text = string.Format(
					format,
					toolSelectionTypes.PrepareCaptionForDisplay(memSel.Item.GetCaption(m_oWorkbook)),
					memSel.Offset.Value.ToString()
				);

				if(m_blnIsMeasure && ShowMeasureNumberFormatting)
				{
					butBrowse.Visible = true;
					// Number formatting needs a real unique name, so custom selections and items
					// without one leave the button disabled.
					butBrowse.Enabled = !memSel.IsCustom && !memSel.Item.UniqueName.IsNullOrEmpty();
					tipBrowse.SetToolTip(butBrowse, TextResources.GetString("Format " + memSel.Item));
				}
				else
					butBrowse.Visible = memSel.Item is TableFilterSelectionItem;
			}

			if(butBrowse.Visible)
			{
				toolSelectionTypes.SendToBack();
			}

			//To have the full span of the ddlb be the drop down
			butBaseMenu.TextAlign = ContentAlignment.MiddleLeft;
			butBaseMenu.AutoSize = false;
			// The caption fills whatever the arrow and browse buttons leave over; for example, a
			// client width of 173 with both 18-pixel buttons visible gives 137.
			butBaseMenu.Width = this.ClientSize.Width - butDropdown.Width - (butBrowse.Visible ? butBrowse.Width : 0);
		}

		/// <summary>
		/// Finds the member whose value an in-cell chart shows. It uses the part named "value" and
		/// takes the first member of its value-dimension selection, or else parses its value
		/// expression. Returns null when there are no parts, no such part, no aggregate, or neither
		/// source.
		/// </summary>
		public static SelectionItem GetMicroChartSelectionItem(MicroChartMember oMCMem, WorkbookSet oWorkbookSet, Connection oConnection)
		{
			SelectionItem oItem = null;
			if(oMCMem.Parts.Count > 0)
			{
				var oMCValPart = oMCMem.Parts.FirstOrDefault(part => part.Name == "value");
				if(oMCValPart != null)
				{
					if(oMCValPart.Aggregate != null)
					{
						if(oMCValPart.Aggregate.ValueDimensionSelection != null && oMCValPart.Aggregate.ValueDimensionSelection.MemberSelections.Count > 0)
							oItem = oMCValPart.Aggregate.ValueDimensionSelection.MemberSelections[0].Item;
						else if(!string.IsNullOrEmpty(oMCValPart.Aggregate.ValueExpression))
						{
							try
							{
								// Parsing can throw; the fallback takes the first
								// aggregate-dimension item unless it is a CurrentMember, and
								// otherwise the chart's own first member selection.
								oItem = oWorkbookSet.DataEngine.InitMember(oConnection, oMCValPart.Aggregate.ValueExpression);
							}
							catch
							{
								if(oMCValPart.Aggregate.AggregateDimensionSelection != null && oMCValPart.Aggregate.AggregateDimensionSelection.MemberSelections.Count > 0 && !(oMCValPart.Aggregate.AggregateDimensionSelection.MemberSelections.First().Item is CurrentMember))
								{
									oItem = oMCValPart.Aggregate.AggregateDimensionSelection.MemberSelections.First().Item;
								}
								else
								{
									oItem = oMCMem.MemberSelection.MemberSelections.First().Item;//The first item is the measure so return it
								}
							}
						}
					}
				}
			}

			return oItem;
		}

		/// <summary>
		/// Needs m_oEditMemSel to be set, and returns null when the selection is not an in-cell
		/// chart.
		/// </summary>
		private SelectionItem GetMCMember()
		{
			SelectionItem oItem = null;

			if(m_oEditMemSel.IsMicroChart)
			{
				MicroChartMember oMCMem = (MicroChartMember)m_oEditMemSel.Item;
				oItem = GetMicroChartSelectionItem(oMCMem, m_oWorkbookSet, m_oConnection);
			}

			return oItem;
		}

		/// <summary>
		/// Recomputes m_nMemberLevel for the base item and refills m_oLevels with the hierarchy
		/// levels deeper than it, each via data-engine metadata calls.
		/// </summary>
		private void GetLevels(SelectionItem oBaseItem)
		{
			m_nMemberLevel = -1;

			m_oLevels = new List<Dictionary<string, string>>();

			// set level info
			if(m_strDimension != "")
			{
				if(oBaseItem is Member || oBaseItem is CurrentMember)
				{
					// A CurrentMember has no fixed level, so it keeps -1 and every level counts as
					// being below it.
					m_nMemberLevel = oBaseItem is Member
						? int.Parse(m_oWorkbookSet.DataEngine.GetMemberProp(
							m_oConnection,
							oBaseItem.UniqueName,
							"LEVEL_NUMBER"
						))
						: -1;
				}
				else if(oBaseItem is DefaultMember)
				{
					// A DefaultMember is resolved through the hierarchy's DEFAULT_MEMBER property
					// and that member's level.
					var defaultMemberUniqueName = m_oWorkbookSet.DataEngine.GetHierProp(m_oConnection, m_strDimension, "DEFAULT_MEMBER");
					m_nMemberLevel = int.Parse(m_oWorkbookSet.DataEngine.GetMemberProp(m_oConnection, defaultMemberUniqueName, "LEVEL_NUMBER"));
				}

				var nLevelNo = 0;
				// Levels are sorted numerically, and each list position is compared with the
				// member level. With the member on level 1, positions 0 and 1 are skipped and
				// levels from position 2 onward are kept.
				foreach(var oLevel in m_oWorkbookSet.DataEngine.GetHierLevels(m_oConnection, m_strDimension).OrderBy(lvl => Convert.ToInt32(lvl["LEVEL_NUMBER"])))
				{
					if(nLevelNo > m_nMemberLevel)
					{
						m_oLevels.Add(oLevel);
					}
					nLevelNo++;
				}
			}
		}

		/// <summary>
		/// Updates the drop down button to display all valid options
		/// </summary>        
		private void UpdateDDLB()
		{
			// Builds the whole option menu from scratch. It runs from DropDownOpening, so each
			// open reflects the current selection and metadata.
			butBrowse.Visible = (m_blnIsMeasure && ShowMeasureNumberFormatting);

			// Items from the previous open are discarded; no state survives between opens apart
			// from the cached levels.
			this.butBaseMenu.DropDownItems.Clear();

			var moreDDLB = new ToolStripDropDownButton();
			moreDDLB.Text = TextResources.GetString("More:");

			SelectionItem oItem = null;

			// Returning after the clear leaves an empty menu when nothing is being edited.
			if(m_oEditMemSel == null)
				return;

			if(m_oEditMemSel.IsMicroChart)
			{
				oItem = GetMCMember();
			}

			//Fallback
			oItem = oItem ?? m_oEditMemSel.Item;

			if(m_oLevels == null || m_oLevels.Count == 0)
				GetLevels(oItem);

			// Without member-property support, every type option except All ends up disabled.
			var blnAttributesAvailable = DatabaseCapabilities.Enabled(m_oWorkbookSet.DataEngine, m_oConnection,
				DatabaseCapabilities.Capabilities.MemberProperties);
			var currentSelectionName = toolSelectionTypes.PrepareCaptionForDisplay(m_oEditMemSel.Item.GetCaption(m_oWorkbook));
			var borderName = toolSelectionTypes.PrepareCaptionForDisplay(oItem.GetCaption(m_oWorkbook));
			// The size of one digit is used below to size the count picker.
			var szTextSize = TextRenderer.MeasureText("8", this.Font);


			// Selection-type options are offered only for non-measure dimensions or for providers
			// that report multi-level measures.
			if(!m_blnIsMeasure || m_blnMeasuresMultiLevel)
			{
				// Works on a copy; custom items gain CustomNoDefault, while MDX items and levels
				// are limited to five level-based types.
				var m = ValidSelectionTypes.ToList();

				#region Dertermine Which Types are Valid

				//We have to add this here as the InitSelection has no way of knowing 
				if(oItem is CustomSelectionItem)
					m.Add(MemberSelectionType.CustomNoDefault);
				else if(oItem is MdxSelectionItem || oItem is Level)
				{
					//Restrict what is available
					m = new List<MemberSelectionType> {
						MemberSelectionType.All,
						MemberSelectionType.Level,
						MemberSelectionType.RelativeLevel,
						MemberSelectionType.RelativeLevelRange,
						MemberSelectionType.CustomNoDefault,
					};
				}

				#endregion

				#region Add the Valid types
				foreach(var type in m)
				{
					#region Find the correct caption and tip for the option

					// The caption is rendered with the resolved base item and an empty offset; the
					// "simp" resource becomes the visible menu text, while this caption becomes
					// the tooltip.
					var text = TextResources.GetString(type.ToString());

					//Get the length of the member which may differ from the actual selection
					//Used to find the widest command
					text = string.Format(text, borderName, "");

					var tip = TextResources.GetString("simp" + type);
					tip = string.Format(tip, borderName);
					#endregion

					#region Add the correct type of option
					ToolStripItem button;
					// Relative Level becomes a submenu with one entry per deeper level, and its
					// Tag marks it so that the range submenu can be placed after it.
					if(type == MemberSelectionType.RelativeLevel)
					{
						var moreButton = new ToolStripDropDownButton(tip);
						moreButton.ToolTipText = text;
						moreButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
						moreButton.Tag = type;

						// A disabled "None" entry stands in when the member has no deeper levels.
						if(m_oLevels.Count == 0)
						{
							var item = moreButton.DropDownItems.Add(TextResources.GetString("None"));
							item.Enabled = false;
						}
						else
						{
							for(var i = 1; i <= m_oLevels.Count; i++)
							{
								var captionAndValue = m_oLevels[i - 1]["LEVEL_CAPTION"];
								var item = moreButton.DropDownItems.Add(captionAndValue);
								item.Click += oOptions_Click;
								// The offset stored is the absolute level number; with
								// m_nMemberLevel 1, the first entry (i = 1) stores 2, which
								// UpdateSelectionText maps back to index 0.
								item.Tag = new MemberSelection(oItem, type, i + m_nMemberLevel);

								if(type == m_oEditMemSel.SelectionType && m_oEditMemSel.Offset.Value == i + m_nMemberLevel)
								{
									currentSelectionName = text + " " + captionAndValue;
								}
							}
						}

						button = moreButton;
						this.butBaseMenu.DropDownItems.Add(button);
					}
					else if(type == MemberSelectionType.RelativeLevelRange)
					{
						var oOptions = new ToolStripDropDownButton(tip);
						oOptions.ToolTipText = text;
						oOptions.DisplayStyle = ToolStripItemDisplayStyle.Text;
						oOptions.Tag = type;
						// A range needs a start and a later end level, so fewer than two levels
						// gives a disabled "None" entry.
						if(m_oLevels.Count < 2)
						{
							var item = oOptions.DropDownItems.Add(TextResources.GetString("None"));
							item.Enabled = false;
						}
						else
						{
							for(var i = 1; i <= m_oLevels.Count - 1; i++)
							{
								var sCap = m_oLevels[i - 1]["LEVEL_CAPTION"];
								var oDDBtn2 = new ToolStripDropDownButton(sCap);
								oDDBtn2.DisplayStyle = ToolStripItemDisplayStyle.Text; ;

								oOptions.DropDownItems.Add(oDDBtn2);

								for(var j = i + 1; j <= m_oLevels.Count; j++)
								{
									var captionAndValue = m_oLevels[j - 1]["LEVEL_CAPTION"];
									var item = oDDBtn2.DropDownItems.Add(captionAndValue);
									item.Click += oOptions_Click;
									// Two-level menu of start and end pairs; with three levels the
									// choices are (1,2), (1,3) and (2,3), each shifted by
									// m_nMemberLevel.
									item.Tag = new MemberSelection(oItem, type, i + m_nMemberLevel) { Offset2 = new IntVariable(j + m_nMemberLevel) };

									if(type == m_oEditMemSel.SelectionType && m_oEditMemSel.Offset.Value == i + m_nMemberLevel)
									{
										currentSelectionName = text + " " + sCap;
									}
								}
							}
						}

						//The width of the widest options cannot be known until it is needed
						//So until it's displayed need to change it on first display
						bool widthUpdated = false;
						// Widens the range submenu only on its first opening: to the widest item
						// text plus 50, with the first measurement of its own width plus 50 as the
						// minimum. The height is kept.
						oOptions.DropDownOpened += (s, e) =>
						{
							if(!widthUpdated)
							{
								var originalSize = oOptions.DropDown.Size;
								float setWidth = originalSize.Width + 50;
								using(var g = CreateGraphics())
								{
									foreach(ToolStripItem item in oOptions.DropDownItems) // now loop thru each item again while the dropdown is open
									{
										setWidth = Math.Max(setWidth, g.MeasureString(item.Text, item.Font).Width + 50);
									}
								}
								oOptions.DropDown.AutoSize = false;
								oOptions.DropDown.Height = originalSize.Height;
								oOptions.DropDown.Width = (int)setWidth;

								widthUpdated = true;
							}
						};


						button = oOptions;

						// Places the range submenu right after the Relative Level submenu, found
						// by its Tag; it is appended at the end when that submenu isn't present.
						var idxsNMembersDDs = butBaseMenu.DropDownItems
							.Cast<ToolStripItem>()
							.Select((item, itemIdx) => new { item, itemIdx })
							.Where(x => object.Equals(x.item.Tag, MemberSelectionType.RelativeLevel))
							.Select(x => x.itemIdx);
						if(idxsNMembersDDs.Any())
						{
							butBaseMenu.DropDownItems.Insert(idxsNMembersDDs.First() + 1, button);
						}
						else
						{
							this.butBaseMenu.DropDownItems.Add(button);
						}
					}
					else if(type == MemberSelectionType.NTop || type == MemberSelectionType.NBottom)
					{
						var oOptions = new ToolStripDropDownButton(tip);
						oOptions.ToolTipText = text;
						oOptions.DisplayStyle = ToolStripItemDisplayStyle.Text;

						// Preset counts, each stored as the offset of a new selection of this
						// type.
						foreach(var value in new[] { 3, 11, 23, 35 })
						{
							var caption = string.Format(TextResources.GetString("nMembersFormat"), value.ToString());
							var item = oOptions.DropDownItems.Add(caption);
							item.Click += oOptions_Click;
							item.Tag = new MemberSelection(oItem, type, value);

							if(type == m_oEditMemSel.SelectionType && m_oEditMemSel.Offset.Value == value)
							{
								currentSelectionName = text + " " + caption;
							}
						}

						// Besides the presets, a picker is seeded with the current offset and
						// sized to ten digit widths by 1.7 digit heights; for an 8x13 digit that
						// is 80x22.
						var pickerORng = new ToolStripExcelRangeIntPicker();
						pickerORng.InitExcelRangePicker(m_oWorkbookSet, m_oEditMemSel.Offset);
						pickerORng.Picker.MinimumSize = pickerORng.Picker.Size = new Size(szTextSize.Width * 10, (int)(szTextSize.Height * 1.7));
						// The zero offset is a placeholder; ORng_ValueChanged overwrites it with
						// the picked value.
						pickerORng.Tag = new MemberSelection(oItem, type, 0);
						pickerORng.ValueChanged += ORng_ValueChanged;
						oOptions.DropDownItems.Add(pickerORng);

						this.butBaseMenu.DropDownItems.Add(oOptions);

						if(type == m_oEditMemSel.SelectionType && currentSelectionName == "")
						{
							currentSelectionName = text + " " + m_oEditMemSel.Offset.Value.ToString();
						}

						button = oOptions;
					}
					else if(m.Count >= 5 && type != MemberSelectionType.All && type != MemberSelectionType.Member && type != MemberSelectionType.Children && type != MemberSelectionType.Level)
					{
						// With five or more types, the less common ones go into the "More:"
						// submenu, while All, Member, Children and Level stay at the top level.
						button = moreDDLB.DropDownItems.Add(tip);
					}
					else
					{
						button = this.butBaseMenu.DropDownItems.Add(tip);
					}

					// Types not built as submenus above get their tag, tooltip and click handler
					// here.
					if(type != MemberSelectionType.RelativeLevel && type != MemberSelectionType.RelativeLevelRange && type != MemberSelectionType.NBottom && type != MemberSelectionType.NTop)
					{
						button.Tag = new MemberSelection(oItem, type, 0);
						button.ToolTipText = text;//The tool tip does the explaining well

						button.Click += oNewItem_Click;

						if(type == m_oEditMemSel.SelectionType)
						{
							currentSelectionName = text;
						}

						//Make all members bold - consistent with other members in ddlbs
						if(type == MemberSelectionType.All)
						{
							// All is shown in bold.
							button.Font = new Font(button.Font, FontStyle.Bold);
						}
					}
					#endregion

					//Permission Capabilities: Some of the MemberSelectionTypes may be explicitly 
					//	disabled by the UserCapabilities config file, depending on the type of datasource.
					button.Enabled = button.Enabled && (blnAttributesAvailable || type == MemberSelectionType.All);
				}
				#endregion
			}

			#region Microchart MenuItem
			// The in-cell chart and calculation entries are offered only for items that are not
			// levels or MDX items, including measures.
			bool blnMicroChartMem = (oItem is Level) == false && (oItem is MdxSelectionItem) == false;
			//Only if the oItem is not a level or mdx calc
			if(blnMicroChartMem)
			{
				if(m_blnAllowMicrochart)
				{
					// Selecting this opens the chart editor through oNewItem_Click, because its
					// Tag holds an empty chart member.
					var button = this.butBaseMenu.DropDownItems.Add(TextResources.GetString("memSelTypeMicrochart"));
					var oMCMem = new MicroChartMember();
					button.Tag = new MemberSelection(oMCMem);
					button.ToolTipText = button.Text;
					button.Enabled = DatabaseCapabilities.Enabled(m_oWorkbookSet.DataEngine, m_oConnection,
						DatabaseCapabilities.Capabilities.MdxInCellCharts);
					button.Click += oNewItem_Click;
					// While a chart is being edited, the browse button stays visible so the chart
					// can be reformatted.
					if(m_oEditMemSel.IsMicroChart)
					{
						this.butBrowse.Visible = true;
						currentSelectionName = "InCell Chart of " + borderName;
						toolSelectionTypes.SendToBack();
					}
				}

				if(m_blnIsMeasure)
				{
					// The calculation entry is offered for measures that are not already in-cell
					// charts.
					if(!m_oEditMemSel.IsMicroChart)
					{
						var button = this.butBaseMenu.DropDownItems.Add(TextResources.GetString("memSelTypeCalculation"));
						button.ToolTipText = button.Text;
						button.Enabled = DatabaseCapabilities.Enabled(m_oWorkbookSet.DataEngine, m_oConnection,
									DatabaseCapabilities.Capabilities.SessionCalculations);
						button.Click += oCalcItem_Click;
					}
				}
			}
			#endregion

			// Tabular aggregate measures backed by a column get aggregate choices: all four
			// numeric ones only for numeric columns, the two counting ones for any column, and
			// then Rename.
			if(oItem is TabularAggregateMeasure tabagg && m_oWorkbookSet.DataEngine.GetColumnForTabularAggregateMeasure(m_oConnection, tabagg) is var column && column != null)
			{
				this.butBaseMenu.DropDownItems.Add(new ToolStripSeparator());
				var dataType = TalmeVio.Data.Properties.Column.GetDataType(column);
				if(dataType == DataTypes.Numeric)
				{
					this.butBaseMenu.DropDownItems.Add(CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.Sum, "TabularAggregateTypes.Sum"));
					this.butBaseMenu.DropDownItems.Add(CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.Average, "TabularAggregateTypes.Average"));
					this.butBaseMenu.DropDownItems.Add(CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.Minimum, "TabularAggregateTypes.Minimum"));
					this.butBaseMenu.DropDownItems.Add(CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.Maximum, "TabularAggregateTypes.Maximum"));
				}
				this.butBaseMenu.DropDownItems.Add(CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.CountA, "TabularAggregateTypes.CountA"));
				this.butBaseMenu.DropDownItems.Add(CreateTabularAggregateDDItem(tabagg, TabularAggregateTypes.DistinctCount, "TabularAggregateTypes.DistinctCount"));
				this.butBaseMenu.DropDownItems.Add(new ToolStripSeparator());
				this.butBaseMenu.DropDownItems.Add(rt());
			}

			// The "More:" submenu is added last, and only when something was placed in it.
			if(moreDDLB.DropDownItems.Count > 0)
			{
				this.butBaseMenu.DropDownItems.Add(moreDDLB);
			}
		}

		/// <summary>
		/// A menu item carrying the aggregate in its Tag, checked when it matches the measure's
		/// current aggregate.
		/// </summary>
		private ToolStripItem CreateTabularAggregateDDItem(TabularAggregateMeasure tabagg, TabularAggregateTypes agg, string text)
		{
			var item = new ToolStripMenuItem(TextResources.GetString(text));
			item.Tag = agg;
			item.Checked = agg == tabagg.Aggregate;
			item.Click += aggregateType_Click;
			return item;
		}

		/// <summary>
		/// Builds the Rename menu item wired to rename_Click.
		/// </summary>
		ToolStripMenuItem rt()
		{
			var item = new ToolStripMenuItem(TextResources.GetString("Rename"));
			item.Click += rename_Click;
			return item;
		}

		/// <summary>
		/// Prompts for a new caption and, on confirmation, rebuilds the unique name from it, then
		/// refreshes and notifies; the measure is edited in place.
		/// </summary>
		private void rename_Click(object sender, EventArgs e)
		{
			SelectionItem oItem = m_oEditMemSel.Item is MicroChartMember ? GetMCMember() : m_oEditMemSel.Item;
			var tabagg = (TabularAggregateMeasure)oItem;
			FormExtensions.ShowDialog<IPromptText>(f =>
			{
				f.Prompt = TextResources.GetString("Rename");
				f.Result = tabagg.Caption;
			}, f =>
			{
				tabagg.Caption = f.Result;
				tabagg.UniqueName = m_oWorkbookSet.DataEngine.FixMemberName(m_oConnection, tabagg.Caption, m_strDimension);
				UpdateSelectionText();
				SelectionChanged(m_oEditMemSel);
			});
		}

		/// <summary>
		/// Switches the aggregate from the clicked item's Tag. When the column is still found, the
		/// caption and unique name are regenerated from it; otherwise they are kept.
		/// </summary>
		private void aggregateType_Click(object sender, EventArgs e)
		{
			SelectionItem oItem = m_oEditMemSel.Item is MicroChartMember ? GetMCMember() : m_oEditMemSel.Item;
			var tabagg = (TabularAggregateMeasure)oItem;
			tabagg.Aggregate = (TabularAggregateTypes)((ToolStripItem)sender).Tag;
			var column = m_oWorkbookSet.DataEngine.GetColumnForTabularAggregateMeasure(m_oConnection, tabagg);
			if(column != null)
			{
				tabagg.Caption = TabularCaptionHelper.GetCaption(column, tabagg.Aggregate);
				tabagg.UniqueName = m_oWorkbookSet.DataEngine.FixMemberName(m_oConnection, tabagg.Caption, m_strDimension);
			}
			UpdateSelectionText();
			SelectionChanged(m_oEditMemSel);
		}

		/// <summary>
		/// Must be called before the control is used. If any argument is null, it falls back to
		/// Clear instead of storing a partial context.
		/// </summary>
		public void InitMemberSelectionDDLB(MemberSelection oMemSel, WorkbookSet oWorkbookSet, Workbook oWorkbook, Connection oConn, bool blnAllowMicrochart, bool blnShowMeasureNumberFormatting, string strDimension)
		{
			if(oMemSel == null || oWorkbookSet == null || oWorkbook == null || oConn == null || strDimension == null)
			{
				Clear();
				return;
			}
			m_oConnection = oConn;
			m_oWorkbookSet = oWorkbookSet;
			m_oWorkbook = oWorkbook;
			m_strDimension = strDimension;
			m_blnAllowMicrochart = blnAllowMicrochart;
			ShowMeasureNumberFormatting = blnShowMeasureNumberFormatting;

			m_oEditMemSel = oMemSel;
			// The dimension counts as a measure when its name equals the cube's measures hierarchy
			// unique name.
			m_blnIsMeasure = m_strDimension == oWorkbookSet.DataEngine.GetCubeProp(oConn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			m_blnMeasuresMultiLevel = oWorkbookSet.DataEngine.GetProviderSupportsProp(oConn, "MEASURES_MULTI_LEVEL");

			if(m_oLevels != null)
			{
				m_oLevels.Clear();
			}

			// SelectedItem gets a copy, while m_oEditMemSel keeps the caller's object, which the
			// dialogs below modify directly.
			SelectedItem = new MemberSelection();

			if(oMemSel != null)
			{
				SelectedItem.CopyFrom(oMemSel);
			}

			// Repaints once every field is set; the earlier repaint from the property setter ran
			// before m_oEditMemSel and m_blnIsMeasure were updated.
			UpdateSelectionText();
		}

		/// <summary>
		/// The picker's Tag selection is modified and sent on; a fresh one is created each time the
		/// menu is rebuilt.
		/// </summary>
		private void ORng_ValueChanged(object sender, EventArgs e)
		{
			//Copies the member selection using the tag then sets the offset  and selects it
			var oItem = (ToolStripItem)sender;
			var intVar = ((ToolStripExcelRangeIntPicker)sender).Picker.Value;
			var oMemSel = (MemberSelection)oItem.Tag;
			oMemSel.Offset = intVar;
			SelectionChanged(oMemSel);
			UpdateSelectionText(oMemSel);
		}

		/// <summary>
		/// Preset and level entries already carry a complete selection, so it is passed on
		/// unchanged.
		/// </summary>
		private void oOptions_Click(object sender, EventArgs e)
		{
			var oItem = (ToolStripItem)sender;
			var oMemSel = (MemberSelection)oItem.Tag;
			SelectionChanged((MemberSelection)oItem.Tag);
			UpdateSelectionText(oMemSel);
		}

		/// <summary>
		/// Chart entries open the editor, which updates m_oEditMemSel itself; all other entries
		/// report their tag selection directly.
		/// </summary>
		private void oNewItem_Click(object sender, EventArgs e)
		{
			var oItem = (ToolStripItem)sender;
			var oMemSel = (MemberSelection)oItem.Tag;
			//set the member type
			if(oMemSel.IsMicroChart)
			{
				EditMC(oMemSel);
			}
			else
			{
				SelectionChanged((MemberSelection)oItem.Tag);
			}
			UpdateSelectionText(oMemSel);//Remember to update the Drop down button
		}

		/// <summary>
		/// An existing chart is edited from its whole selection, while a new chart starts from the
		/// current item. Only OK replaces the item and raises the change event.
		/// </summary>
		private void EditMC(MemberSelection oMemSel)
		{
			using(var f = new MicroChartForm())
			{
				if(m_oEditMemSel.IsMicroChart)
					f.InitMicroChartForm(m_oWorkbookSet, m_oWorkbook, m_oConnection, m_oEditMemSel, m_strDimension);
				else
					f.InitMicroChartForm(m_oWorkbookSet, m_oWorkbook, m_oConnection, m_oEditMemSel.Item, m_strDimension);
				if(f.ShowDialog(ParentForm) == DialogResult.OK)
				{
					m_oEditMemSel.Item = f.MicroChartMember;
					SelectionChanged(m_oEditMemSel);
				}
			}
			UpdateSelectionText();
		}

		/// <summary>
		/// Opens the calculation form on the current item and, on OK, copies the item, type and
		/// offset of the dimension's first member selection into the edited selection. Any
		/// exception is shown in a message box.
		/// </summary>
		private void oCalcItem_Click(object sender, EventArgs e)
		{
			try
			{
				var oDim = m_oWorkbookSet.DataEngine.InitDimension(m_oConnection, m_strDimension);

				var oItem = m_oEditMemSel.Item;

				//RankCalculatedMembers may use the current dimension to be ranked
				//which means in this case when using the calc form to unset those members
				//it should actually set to the measures dimension (PAFNRW-661)
				if(oItem is RankCalculatedMember rnk)
				{
					// Ranking measures by the measures hierarchy opens the form on the ranked
					// selection instead of the rank member.
					if(rnk.RankBy.Dimensionality?.FirstOrDefault() == m_oWorkbookSet.DataEngine.GetCubeProp(m_oConnection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
					{
						oItem = rnk.RankBy.Selections[0];
					}
				}

				using(var calcForm = new MeasuresCalcForm(oDim, m_oConnection, m_oWorkbookSet, oItem))
				{

					if(calcForm.ShowDialog(this.ParentForm) == DialogResult.OK)
					{
						var sel = oDim.MemberSelections[0];
						m_oEditMemSel.Item = sel.Item;
						m_oEditMemSel.SelectionType = sel.SelectionType;
						m_oEditMemSel.Offset = sel.Offset;

						SelectionChanged(m_oEditMemSel);

						UpdateSelectionText();
					}
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void butDropdown_Click(object sender, EventArgs e)
		{
			//Show the Drop down button when the user clicks the Sel button
			butBaseMenu.ShowDropDown();
		}

		/// <summary>
		/// Keeps the caption and its drop-down as wide as the space left beside the visible
		/// buttons.
		/// </summary>
		private void MemberSelectionDDLB_ClientSizeChanged(object sender, EventArgs e)
		{
			//To keep it in line with the base toolstrip button and the other drop down button widths
			//needs to be done when the client size changes along with when the toolbar button changes
			butBaseMenu.Width = this.ClientSize.Width - butDropdown.Width - (butBrowse.Visible ? butBrowse.Width : 0);
			butBaseMenu.DropDown.Width = butBaseMenu.Width;
		}

		/// <summary>
		/// Measures open the number format form, table filters open their editor, and everything
		/// else, such as in-cell charts, opens the chart editor.
		/// </summary>
		private void butBrowse_Click(object sender, EventArgs e)
		{
			try
			{
				if(m_blnIsMeasure && !m_oEditMemSel.IsMicroChart)
				{
					FormatMemberForm.ShowFormatForm(m_strDimension, m_oEditMemSel.Item.UniqueName, m_oWorkbookSet, false, true);
				}
				else
				{
					var oItem = m_oEditMemSel.Item;
					if(oItem is TableFilterSelectionItem tblFilt)
					{
						FormExtensions.ShowDialog<ITableFilterSelectionItemEditor>(f => f.TableFilter = tblFilt);
					}
					else
					{
						EditMC(m_oEditMemSel);
					}
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void butBaseMenu_DropDownOpening(object sender, EventArgs e)
		{
			try
			{
				// Errors while building the menu are reported instead of stopping the drop-down.
				UpdateDDLB();
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void butBaseMenu_DropDownClosed(object sender, EventArgs e)
		{
			try
			{
				// Restores the caption for the current selection after the menu closes.
				UpdateSelectionText();
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// Builds the tooltip on the first hover only, because the cached text is never reset.
		/// </summary>
		private void toolSelectionTypes_MouseHover(object sender, EventArgs e)
		{
			if(m_strAncestors == null)
			{
				var oAncestorChain = new List<string>();

				if(m_oEditMemSel != null && m_oEditMemSel.Item is Member)
				{
					var arrLevels = m_oWorkbookSet.DataEngine.GetHierLevels(m_oConnection, m_strDimension).OrderBy(lvl => Convert.ToInt32(lvl["LEVEL_NUMBER"])).ToArray();

					var memberUniqueName = m_oWorkbookSet.DataEngine.GetMemberProp(m_oConnection, m_oEditMemSel.Item.UniqueName, "PARENT_UNIQUE_NAME");

					// Walks up through PARENT_UNIQUE_NAME until it is empty, using each ancestor's
					// LEVEL_NUMBER as an index into the sorted level array.
					while(!string.IsNullOrEmpty(memberUniqueName))
					{
						try
						{
							var oProps = m_oWorkbookSet.DataEngine.GetMemberProps(m_oConnection, memberUniqueName);

							var strCaption = oProps["MEMBER_CAPTION"];
							var nMemberLevelIndex = int.Parse(oProps["LEVEL_NUMBER"]);

							// Inserting at the front lists the root first and the direct parent
							// last.
							oAncestorChain.Insert(0,
								arrLevels[nMemberLevelIndex]["LEVEL_CAPTION"] + ": " + strCaption
							);

							memberUniqueName = oProps["PARENT_UNIQUE_NAME"];
						}
						catch(MetadataException)
						{
							// A metadata failure ends the walk and keeps the ancestors found so
							// far.
							memberUniqueName = null;
						}
					}
				}

				// An empty chain is cached as an empty string, so later hovers skip the lookup.
				if(oAncestorChain.Count > 0)
				{
					m_strAncestors = String.Join("\n", oAncestorChain.ToArray());

					butBaseMenu.ToolTipText = butBaseMenu.Text + "\n\n" + m_strAncestors;
				}
				else
					m_strAncestors = "";
			}
		}
	}
}
