/*
 * Builds the Office ribbon customUI markup for the add-in as LINQ to XML elements, all in the
 * namespace returned by GetCustomUiNamespace. Small factory methods make buttons, toggles, menus,
 * combo boxes, dropdowns, galleries, split buttons, boxes and separators, and the public tab
 * builders combine them into the designer, data-entry and dashboard tabs. Captions and tips come
 * from TextResources, and a lookup that returns its own key is treated as missing. Callback
 * attributes name handler methods as strings, and every control built with a getEnabled callback
 * is also recorded in m_strDynamicDisabledButtons. Separator ids come from the shared _separatorId
 * counter, so they depend on the order in which elements are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TalmeVio.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Extensions.UI;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using Workbook = TalmeVio.Excel.Model.Workbook;

namespace TalmeVio.Excel.Addin
{
	public partial class Menu : IDisposable
	{
		/// <summary>
		/// Returns the pair (1, Spline) whatever strOption holds; the argument is not read.
		/// </summary>
		private Tuple<int, SeriesChartType> GetBusinessChartParameters(string strOption)
		{
			int intSeriesIndex = 1;
			SeriesChartType seriesChartType = SeriesChartType.Spline;

			return Tuple.Create(intSeriesIndex, seriesChartType);
		}

		/// <summary>
		/// Hands out the field's own list rather than a copy, so callers see every id that
		/// AddRibbonButtonCore and AddRibbonPopupMenu append later.
		/// </summary>
		public List<string> DynamicDisabledButtons
		{
			get
			{
				return m_strDynamicDisabledButtons;
			}
		}

		private XElement AddRibbonMenuSeparator()
		{
			return AddRibbonSeparatorCore("menuSeparator");
		}

		private XElement AddRibbonSeparator()
		{
			return AddRibbonSeparatorCore("separator");
		}

		/// <summary>
		/// The id is "xl3separator" plus the counter's current value, which is incremented
		/// afterwards; if the counter starts at 0, the first two separators get ids ending in 0 and
		/// 1.
		/// </summary>
		private XElement AddRibbonSeparatorCore(string elementName)
		{
			XElement SeparatorMenuItem = new XElement(GetCustomUiNamespace() + elementName);
			SeparatorMenuItem.Add(new XAttribute("id", "xl3separator" + _separatorId++));
			return SeparatorMenuItem;
		}

		/// <summary>
		/// Builds a dynamicMenu whose items are fetched through OnGetContent.
		/// invalidateContentOnDrop makes Office ask for the content again each time the menu opens,
		/// and in Norsano mode the image key gets a "_Norsano" suffix.
		/// </summary>
		private XElement AddRibbonDynamicMenu(string strID, string label, bool blnLarge = true)
		{
			// See if there is a superTip for this specific control.
			string superTipId = strID + "_SuperTip";
			// A result equal to superTipId means there is no resource, so the supertip attribute
			// is left out below.
			string superTip = TextResources.GetString(superTipId);
			return new XElement(
				GetCustomUiNamespace() + "dynamicMenu",
				new XAttribute("id", strID),
				new XAttribute("label", label),
				new XAttribute("getContent", "OnGetContent"),
				(blnLarge) ? new XAttribute("size", "large") : null,
				new XAttribute("image", GetImageKeyFromControlId(strID + (IsNorsano ? "_Norsano" : ""))),
				(superTip != superTipId) ? new XAttribute("supertip", superTip) : null,
				new XAttribute("invalidateContentOnDrop", "true")
			);
		}

		/// <summary>
		/// Menu-button overload chain: by default the item is enabled and has no getEnabled or
		/// getVisible callback; menu buttons never get a large size or a keytip.
		/// </summary>
		private XElement AddRibbonMenuButton(string strID, string strTag = null, bool blnImage = true)
		{
			return AddRibbonMenuButton(strID, strTag, blnImage, true);
		}

		private XElement AddRibbonMenuButton(string strID, string strTag, bool blnImage, bool blnEnabled)
		{
			return AddRibbonMenuButton(strID, strTag, blnImage, blnEnabled, false, false);
		}
		private XElement AddRibbonMenuButton(string strID, string strTag, bool blnImage, bool blnEnabled, bool blnGetEnabled, bool blnGetVisible = false)
		{
			return AddRibbonButtonCore("button", strID, strTag, null, false, blnImage, blnEnabled, blnGetEnabled, blnGetVisible, "OnActionCallback");
		}

		/// <summary>
		/// Same as a menu button, but it calls OnToggleCallback and reads its checked state through
		/// GetPressedCallback.
		/// </summary>
		private XElement AddRibbonMenuToggleButton(string strID, string strTag, bool blnImage, bool blnEnabled, bool blnGetEnabled)
		{
			var toggle = AddRibbonButtonCore("toggleButton", strID, strTag, null, false, blnImage, blnEnabled, blnGetEnabled, false, "OnToggleCallback");
			toggle.Add(new XAttribute("getPressed", "GetPressedCallback"));
			return toggle;
		}

		private XElement AddRibbonButton(string strID, string strTag, string strKeyTip, bool blnLarge = true, bool blnImage = true)
		{
			return AddRibbonButton(strID, strTag, strKeyTip, blnLarge, blnImage, true, false);
		}

		private XElement AddRibbonButton(string strID, string strTag, string strKeyTip, bool blnLarge, bool blnImage, bool blnEnabled, bool blnGetEnabled)
		{
			return AddRibbonButton(strID, strTag, strKeyTip, blnLarge, blnImage, blnEnabled, blnGetEnabled, false);
		}

		private XElement AddRibbonButton(string strID, string strTag, string strKeyTip, bool blnLarge, bool blnImage, bool blnEnabled, bool blnGetEnabled, bool blnGetVisible)
		{
			return AddRibbonButtonCore("button", strID, strTag, strKeyTip, blnLarge, blnImage, blnEnabled, blnGetEnabled, blnGetVisible, "OnActionCallback");
		}

		/// <summary>
		/// showLabel defaults to false, so a ribbon toggle shows only its image unless told
		/// otherwise; the bool is written as "true" or "false".
		/// </summary>
		private XElement AddRibbonToggleButton(string strID, string strTag, string strKeyTip, bool blnLarge, bool blnImage, bool blnEnabled, bool blnGetEnabled, bool showLabel = false, bool blnGetVisible = false)
		{
			var toggle = AddRibbonButtonCore("toggleButton", strID, strTag, strKeyTip, blnLarge, blnImage, blnEnabled, blnGetEnabled, blnGetVisible, "OnToggleCallback");
			toggle.Add(new XAttribute("getPressed", "GetPressedCallback"));
			toggle.Add(new XAttribute("showLabel", showLabel));

			return toggle;
		}

		/// <summary>
		/// Label and sizeString are dropped when empty. With blnGetEnabled the enabled state comes
		/// from OnRibbonButtonGetEnabled, and blnEnabled is ignored; unlike buttons, the id is not
		/// recorded in the dynamic list.
		/// </summary>
		private XElement AddRibbonComboBox(string strID, string sizeString, bool showLabel, bool blnEnabled, bool blnGetEnabled, List<ComboItem> items)
		{
			var label = TextResources.GetString(strID);
			XNamespace ns = GetCustomUiNamespace();
			var comboBox = new XElement(ns + "comboBox",
				new XAttribute("id", strID),
				GetAttributeCheckingNull("label", label),
				GetAttributeCheckingNull("sizeString", sizeString),
				new XAttribute("showLabel", showLabel),
				(blnGetEnabled) ? new XAttribute("getEnabled", "OnRibbonButtonGetEnabled") : new XAttribute("enabled", blnEnabled),
				new XAttribute("onChange", "OnComboChanged"),
				new XAttribute("getText", "GetComboboxText")
			);

			// Output is capped at 1000 items: with 1500 items the warning logs 1500 and only the
			// first 1000 become item elements.
			if (items.Count > 1000)
			{
				_logger.Warning("Combobox {id} has {count} items, taking first {maxCount}.", strID, items.Count, 1000);
			}

			foreach (ComboItem item in items.Take(1000))
			{
				var comboItem = new XElement(ns + "item",
					new XAttribute("id", item.Id),
					new XAttribute("label", item.Label)
				);
				comboBox.Add(comboItem);
			}

			return comboBox;
		}

		/// <summary>
		/// Each entry of items is a resource key. The item id is the key with spaces removed, for
		/// example "Line Chart" becomes "LineChart", and that id also picks the item image.
		/// </summary>
		private XElement AddRibbonDropdown(string strID, string sizeString, bool showLabel, bool blnEnabled, bool blnGetEnabled, List<string> items)
		{
			XNamespace ns = GetCustomUiNamespace();
			var dropdown = new XElement(ns + "dropDown",
				new XAttribute("id", strID),
				GetAttributeCheckingNull("label", TextResources.GetString(strID)),
				GetAttributeCheckingNull("sizeString", sizeString),
				new XAttribute("showLabel", showLabel),
				(blnGetEnabled) ? new XAttribute("getEnabled", "OnRibbonButtonGetEnabled") : new XAttribute("enabled", blnEnabled),
				new XAttribute("onAction", "OnDropdownChanged"),
				new XAttribute("getSelectedItemID", "GetDropdownSelectedItem")
			);

			foreach (string item in items)
			{
				var id = item.Replace(" ", "");
				var label = TextResources.GetString(item);
				if (label.StartsWith("s")) // Remove the s placed in front to stop strings lowercasing.
				{
					label = label.Substring(1);
				}
				var comboItem = new XElement(ns + "item",
					new XAttribute("id", id),
					new XAttribute("label", label),
					new XAttribute("image", GetImageKeyFromControlId(id))
				);
				dropdown.Add(comboItem);
			}

			return dropdown;
		}

		/// <summary>
		/// Boxes are vertical unless horizontal is true.
		/// </summary>
		private XElement AddRibbonBox(string id, bool horizontal = false)
		{
			var box = new XElement(GetCustomUiNamespace() + "box",
				new XAttribute("id", id),
				new XAttribute("boxStyle", (horizontal) ? "horizontal" : "vertical")
			);

			return box;
		}

		/// <summary>
		/// The label is always written, even when the resource is missing. Item count, images and
		/// labels are supplied at run time by the named gallery callbacks.
		/// </summary>
		private XElement AddRibbonGallery(string id, int columns, bool large, bool showImage)
		{
			var gallery = new XElement(GetCustomUiNamespace() + "gallery",
				new XAttribute("id", id),
				new XAttribute("label", TextResources.GetString(id)),
				new XAttribute("columns", columns),
				(showImage) ? new XAttribute("image", GetImageKeyFromControlId(id)) : null,
				(large) ? new XAttribute("size", "large") : null,
				new XAttribute("onAction", "OnGalleryItemSelected"),
				new XAttribute("getItemCount", "GetGalleryItemCount"),
				new XAttribute("getItemImage", "GetGalleryItemImage"),
				new XAttribute("getItemLabel", "GetGalleryItemLabel")
			);

			return gallery;
		}

		/// <summary>
		/// The button part is a normal-size button with an image and a static enabled state. The
		/// menu part gets the id splitButtonId + "__mnu" and takes the button part's caption; each
		/// entry of menuChildren becomes a menu button tagged with menuPartChildTag, and a null
		/// entry becomes a separator.
		/// </summary>
		private XElement AddRibbonSplitButton(string splitButtonId, bool blnLarge, string buttonPartId, bool buttonPartEnabled, bool menuPartEnabled, string menuPartChildTag, params string[] menuChildren)
		{
			var splitButton = new XElement(GetCustomUiNamespace() + "splitButton",
				new XAttribute("id", splitButtonId),
				(blnLarge) ? new XAttribute("size", "large") : null,
				AddRibbonButtonCore("button", buttonPartId, null, null, false, true, buttonPartEnabled, false, false, "OnActionCallback"),
				AddRibbonPopupMenu(splitButtonId + "__mnu", TextResources.GetString(buttonPartId), false, false, false, menuPartEnabled, false, null, false, menuPartChildTag, false, menuChildren)
			);

			return splitButton;
		}

		/// <summary>
		/// Shared builder for every button and toggle. GetCaptions supplies the label and tips, so
		/// the label is always present while screentip, supertip, tag and keytip are omitted when
		/// empty. With blnImage false it writes showImage="false" instead of an image, and the
		/// static enabled value is lowercased to "true" or "false".
		/// </summary>
		private XElement AddRibbonButtonCore(string elementName, string strID, string strTag, string strKeyTip, bool blnLarge, bool blnImage, bool blnEnabled, bool blnGetEnabled, bool blnGetVisible, string actionCallback)
		{
			GetCaptions(strID, out string label, out string screenTip, out string superTip);

			var ctrl = new XElement(GetCustomUiNamespace() + elementName,
				new XAttribute("id", strID),
				(blnLarge) ? new XAttribute("size", "large") : null,
				new XAttribute("label", label),
				GetAttributeCheckingNull("tag", strTag),
				GetAttributeCheckingNull("screentip", screenTip),
				GetAttributeCheckingNull("supertip", superTip),
				GetAttributeCheckingNull("keytip", strKeyTip),
				(blnImage) ? new XAttribute("image", GetImageKeyFromControlId(strID + (IsNorsano ? "_Norsano" : ""))) : new XAttribute("showImage", false),
				(blnGetEnabled) ? new XAttribute("getEnabled", "OnRibbonButtonGetEnabled") : new XAttribute("enabled", blnEnabled.ToString().ToLower()),
				(blnGetVisible) ? new XAttribute("getVisible", "OnRibbonButtonGetVisible") : null,
				new XAttribute("onAction", actionCallback)
			);

			// Only controls with a getEnabled callback are recorded; List.Add keeps duplicates, so
			// building the same id twice records it twice.
			if (blnGetEnabled)
			{
				m_strDynamicDisabledButtons.Add(strID);
			}

			return ctrl;
		}

		/// <summary>
		/// Returning null lets callers place the call straight inside an XElement constructor,
		/// because null content is ignored there and the attribute simply does not appear.
		/// </summary>
		private XAttribute GetAttributeCheckingNull(string name, string value)
		{
			if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(value))
				return null;

			return new XAttribute(name, value);
		}

		/// <summary>
		/// Gets the captions for the menu or ribbon button. Sets the Label
		/// screenTip and superTip in the out parameters.
		/// </summary>
		/// <param name="ctrlid"></param>
		/// <param name="label"></param>
		/// <param name="screenTip"></param>
		/// <param name="superTip"></param>
		private void GetCaptions(string ctrlid, out string label, out string screenTip, out string superTip)
		{
			// The Norsano and plain lookups both work on the id from GetIdFromControlId, while the
			// supertip lookup below tries the full control id first.
			var strId = GetIdFromControlId(ctrlid);
			if (IsNorsano) // Do we want the Norsano Captions.
			{
				screenTip = GetMenuString(strId + "_Norsano");
				// A result that still holds "_Norsano" is the echoed key of a missing resource,
				// so the ordinary caption for the same id is used in its place.
				if (screenTip.Contains("_Norsano")) // No Norsano captions, use the normal caption.
				{
					screenTip = GetMenuString(strId);
				}
				label = TextResources.GetString(strId + "_Norsano_Ribbon");
				// When there is no Norsano ribbon caption, the label takes the screentip chosen
				// above, which may itself be the ordinary caption.
				if (label.Contains("_Norsano")) // No Norsano ribbon captions, use the Norsano caption for the label as well.
				{
					label = screenTip;
				}
			}
			else
			{
				screenTip = GetMenuString(strId);
				label = TextResources.GetString(strId + "_Ribbon");

				// In the plain branch the label is the "_Ribbon" resource when it exists;
				// otherwise it takes the menu caption held in screenTip.
				if (label == strId + "_Ribbon") // No ribbon caption. Default to the screentip.
				{
					label = screenTip;
				}
			}

			// The lookup runs in order: first ctrlid + "_SuperTip", then the reduced id +
			// "_SuperTip", then null. For a ctrlid equal to its reduced id, both lookups use the
			// same key.
			superTip = TextResources.GetString(ctrlid + "_SuperTip"); // First check for a control specific superTip.
			if (superTip == ctrlid + "_SuperTip")
			{
				superTip = TextResources.GetString(strId + "_SuperTip");
				if (superTip == strId + "_SuperTip")
				{
					superTip = null; // No superTip specified.
				}

			}

			// In Lordanor backend mode these captions are overridden.
			if (IsLordanorBackend)
			{
				// This runs after every other lookup, so in Lordanor mode these values win over
				// the Norsano and plain captions; for mnuInsertSlicerSQL the supertip found above
				// is kept.
				switch (ctrlid)
				{
					case "mnuInsertComboBox":
						label = TextResources.GetString("lordanorModel");
						superTip = TextResources.GetString("lordanorModel_Tip");
						break;
					case "mnuInsertSlicerSQL":
						label = TextResources.GetString("lordanorRelational");
						break;
				}
			}
		}

		/// <summary>
		/// Gets the extension menu by id if one exists.
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		private MenuItem GetExtensionMenu(string id)
		{
			// The match ignores case: an item named "Report" matches the id "extReport" or
			// "EXTREPORT". The first match is returned, and the result is null when the list is
			// null or nothing matches.
			if (_extensionMenuItems != null)
			{
				return _extensionMenuItems.FirstOrDefault(item => ("ext" + item.Name.ToLower()) == id.ToLower());
			}
			return null;
		}

		private string GetMenuString(string id)
		{
			// The "ext" prefix test is case-sensitive, and an id with no matching extension item
			// still falls back to the resource lookup.
			if (id.StartsWith("ext"))
			{
				var extensionMenu = GetExtensionMenu(id);
				if (extensionMenu != null)
				{
					return extensionMenu.Caption;
				}
			}
			return TextResources.GetString(id);
		}

		/// <summary>
		/// Short form: the caption comes from resources, there is no image and the menu is not
		/// large. Its enabled state is static true unless getEnabled is set, and the menu itself is
		/// not recorded in the dynamic list.
		/// </summary>
		private XElement AddRibbonPopupMenu(string strID, bool getEnabled, string strChildTag, bool getChildrenEnabled, params string[] strMenuItems)
		{
			return AddRibbonPopupMenu(strID, null, false, false, false, true, getEnabled, null, true, strChildTag, getChildrenEnabled, strMenuItems);
		}

		/// <summary>
		/// overrideLabel, when not null, replaces the resource caption. The getEnabled flag decides
		/// between the callback and the static blnEnabled value, and the menu's own id is recorded
		/// only when addToDynamicDisabledButtons is set.
		/// </summary>
		private XElement AddRibbonPopupMenu(string strID, string toolbarCaption, bool addToDynamicDisabledButtons, bool blnImage, bool blnLarge, bool blnEnabled, bool getEnabled, string overrideLabel = null, bool addChildrenToToolbar = false, string strChildTag = null, bool getChildrenEnabled = false, params string[] strMenuItems)
		{
			// local variables
			string strCaption = overrideLabel ?? TextResources.GetString(strID); // Maybe an override label

			// Add SuperTip
			string superTipId = strID + "_SuperTip";
			string superTip = TextResources.GetString(superTipId);
			var menu = new XElement(GetCustomUiNamespace() + "menu",
				new XAttribute("id", strID),
				(getEnabled) ? new XAttribute("getEnabled", "OnRibbonButtonGetEnabled") : new XAttribute("enabled", blnEnabled.ToString().ToLower()),
				(blnImage) ? new XAttribute("image", GetImageKeyFromControlId(strID + (IsNorsano ? "_Norsano" : ""))) : null,
				new XAttribute("showImage", (blnImage) ? true : false),
				(blnLarge) ? new XAttribute("size", "large") : null,
				(superTip != superTipId) ? new XAttribute("supertip", superTip) : null,
				new XAttribute("label", strCaption)
			);

			// A caller passing a lone null as the params argument gets a null array here, so the
			// menu is built with no children and can have items added afterwards.
			if (strMenuItems != null)
			{
				foreach (string strItem in strMenuItems)
				{
					if (strItem == null)
					{
						menu.Add(AddRibbonMenuSeparator());
					}
					else
					{
						// Children are enabled, show images and carry strChildTag; with
						// getChildrenEnabled each child gets the callback and is recorded by
						// AddRibbonButtonCore.
						menu.Add(AddRibbonMenuButton(strItem, strChildTag, true, true, getChildrenEnabled));
					}
				}
			}

			if (addToDynamicDisabledButtons)
			{
				m_strDynamicDisabledButtons.Add(strID);
			}

			return menu;
		}

		public bool GetDesignerRibbonTabVisible()
		{
			// The tab is shown only when ribbon tabs are allowed at all and an active workbook
			// exists and is in design mode.
			if (!AreAnyRibbonTabsAllowed())
				return false;

			Workbook wkb = m_oWorkbookSet.GetWorkbook();
			return wkb != null && wkb.IsDesignMode;
		}

		public XElement GetDesignerRibbonXML()
		{
			// Returns null when the user is in-cell only, the white label has no grid ribbon, or
			// the add-in is runtime-only. The groups are then added in the order design, select,
			// arrange, size.
			if (m_oWorkbookSet.UserSettings.IncellOnly || !WhiteLabelController.HasGridRibbon(m_oWorkbookSet.UserSettings.WhiteLabel) || IsRuntimeOnly)
				return null;

			XElement ribbonTab = CreateTab(RibbonDesignModeTabId, TextResources.GetString("mnuDesigner"), "OnDesignerRibbonVisible");
			ribbonTab.Add(GetDesignerRibbonDesignGroup(),
				GetDesignerRibbonSelectGroup(),
				GetDesignerRibbonArrangeGroup(),
				GetDesignerRibbonSizeGroup());

			return ribbonTab;
		}

		private XElement GetDesignerRibbonDesignGroup()
		{
			XElement designXmlElement = CreateGroup("TalmeVio.Ribbon.Designer.DesignGroup", TextResources.GetString("mnugroupDesign"));
			// Exit design mode is a large image button with a static enabled state; the empty tag
			// and keytip are dropped.
			designXmlElement.Add(AddRibbonButton("designExitDesignMode", "", "", true, true, true, false));

			return designXmlElement;
		}

		private XElement GetDesignerRibbonSelectGroup()
		{
			XElement selectGroup = CreateGroup("TalmeVio.Ribbon.Designer.SelectGroup", TextResources.GetString("mnugroupDesignSelect"));
			// The select-types popup sits before a separator that divides the selection commands
			// from Clear Selection.
			selectGroup.Add(AddRibbonButton("designSelectAll", "", "", true, true, true, false),
				AddRibbonButton("designSelectRange", "", "", true, true, true, false),
				GetDesignerRibbonSelectTypesButton(),
				AddRibbonSeparator(),
				AddRibbonButton("designClearSelection", "", "", true, true, true, false));

			return selectGroup;
		}

		private XElement GetDesignerRibbonArrangeGroup()
		{
			XElement arrangeGroup = CreateGroup("TalmeVio.Ribbon.Designer.ArrangeGroup", TextResources.GetString("mnugroupArrange"));
			// Alignment and distribution buttons are normal size, with separators splitting
			// horizontal alignment, vertical alignment and distribution.
			arrangeGroup.Add(AddRibbonButton("designAlignLeft", "", "", false, true, true, false),
				AddRibbonButton("designAlignCenter", "", "", false, true, true, false),
				AddRibbonButton("designAlignRight", "", "", false, true, true, false),
				AddRibbonSeparator(),
				AddRibbonButton("designAlignTop", "", "", false, true, true, false),
				AddRibbonButton("designAlignMiddle", "", "", false, true, true, false),
				AddRibbonButton("designAlignBottom", "", "", false, true, true, false),
				AddRibbonSeparator(),
				AddRibbonButton("designDistributeHorizonal", "", "", false, true, true, false),
				AddRibbonButton("designDistributeVertical", "", "", false, true, true, false));

			return arrangeGroup;
		}

		private XElement GetDesignerRibbonSizeGroup()
		{
			XElement sizeGroup = CreateGroup("TalmeVio.Ribbon.Designer.SizeGroup", TextResources.GetString("mnugroupSize"));
			// Width matching and height matching are split by a separator; all four buttons are
			// normal size with static enabled states.
			sizeGroup.Add(AddRibbonButton("designMatchWidth", "", "", false, true, true, false),
				AddRibbonButton("designMatchMinWidth", "", "", false, true, true, false),
				AddRibbonSeparator(),
				AddRibbonButton("designMatchHeight", "", "", false, true, true, false),
				AddRibbonButton("designMatchMinHeight", "", "", false, true, true, false));

			return sizeGroup;
		}

		private XElement GetDesignerRibbonSelectTypesButton()
		{
			// Passes null as the item list so the popup starts empty. The label comes from
			// mnugroupDesignSelectType instead of the menu id, and the popup is large, has an
			// image and has a static enabled state.
			XElement selectTypes = AddRibbonPopupMenu("designSelectType", null, false, true, true, true, false, TextResources.GetString("mnugroupDesignSelectType"), true, null, false, null);
			// With blnImage false these items write showImage="false", and the empty tag is
			// omitted.
			selectTypes.Add(AddRibbonMenuButton("designSelectSlicers", "", false),
				AddRibbonMenuButton("designSelectSMCs", "", false));
			return selectTypes;
		}

		public XElement GetDataEntryRibbonXML()
		{
			if (m_oWorkbookSet.UserSettings.IncellOnly || !WhiteLabelController.HasGridRibbon(m_oWorkbookSet.UserSettings.WhiteLabel) || IsRuntimeOnly)
				return null;

			// The tab caption is the literal "Editing" rather than a resource; the pending-changes
			// group comes before the table group.
			XElement ribbonTab = CreateTab(RibbonDataEntryTabId, "Editing", "OnDataEntryRibbonVisible");
			ribbonTab.Add(GetEntryRibbonPendingGroup(),
				GetEntryRibbonTableGroup());

			return ribbonTab;
		}

		/// <summary>
		/// The id is lowercased, so "entrySave" and "ENTRYSAVE" both reach the same case. Save,
		/// review and discard are enabled when any grid has offline writes or any table has pending
		/// changes.
		/// </summary>
		public bool GetEntryRibbonButtonEnabled(string id)
		{
			var wkb = m_oWorkbookSet.GetWorkbook();
			var cell = m_oWorkbookSet.ActiveCell;
			Table table = m_oWorkbookSet.GetTable(cell);
			switch (id.ToLower())
			{
				case "entrysave":
					return (wkb.FindGrids(g => g.OfflineWrites.Any()).Any()
						|| wkb.FindTables(t => t.DataEntryOptions.PendingChanges.Any()).Any());
				default:
					return false;
				case "entryreview":
					return (wkb.FindGrids(g => g.OfflineWrites.Any()).Any()
						|| wkb.FindTables(t => t.DataEntryOptions.PendingChanges.Any()).Any());
				case "entrydiscard":
					return (wkb.FindGrids(g => g.OfflineWrites.Any()).Any()
						|| wkb.FindTables(t => t.DataEntryOptions.PendingChanges.Any()).Any());
				// Row insert and delete need a table under the active cell with data entry enabled
				// and the matching allow flag. A null table or null options give false, and an
				// unknown id also gives false.
				case "entryinsertrow":
					return (table?.EnableDataEntry == true) && (table?.DataEntryOptions?.AllowAddRows ?? false);
				case "entrydeleterow":
					return (table?.EnableDataEntry == true) && (table?.DataEntryOptions?.AllowDeleteRows ?? false);
			}
		}

		private XElement GetEntryRibbonTableGroup()
		{
			XElement EntryTableXmlElement = CreateGroup("TalmeVio.Ribbon.DataEntryTableGroup", TextResources.GetString("mnugroupDataEntryTable"));
			var ns = GetCustomUiNamespace();
			// Both buttons use the getEnabled callback, so they are recorded in the dynamic list;
			// their ids match the cases above once lowercased.
			EntryTableXmlElement.Add(
				AddRibbonButton("entryInsertRow", null, null, true, true, true, true),
				AddRibbonButton("entryDeleteRow", null, null, true, true, true, true)
				);

			return EntryTableXmlElement;
		}

		private XElement GetEntryRibbonPendingGroup()
		{
			XElement PendingXmlElement = CreateGroup("TalmeVio.Ribbon.PendingGroup", TextResources.GetString("mnugroupDataEntryPending"));
			var ns = GetCustomUiNamespace();
			// Save and discard both rely on the getEnabled callback and are recorded in the
			// dynamic list.
			PendingXmlElement.Add(
				AddRibbonButton("entrySave", null, null, true, true, true, true),
				AddRibbonButton("entryDiscard", null, null, true, true, true, true)
				);
			return PendingXmlElement;
		}



		public XElement GetDashboardRibbonXML()
		{
			if (m_oWorkbookSet.UserSettings.IncellOnly || !WhiteLabelController.HasGridRibbon(m_oWorkbookSet.UserSettings.WhiteLabel) || IsRuntimeOnly)
				return null;

			// The tab uses the literal caption "Dashboard" and contains, in order, the
			// interaction, insert and data groups.
			XElement ribbonTab = CreateTab(RibbonDashboardTabId, "Dashboard", "OnDashboardRibbonVisible");
			ribbonTab.Add(GetDashRibbonInteractionGroup(), GetDashRibbonInsertGroup(), GetDashRibbonDataGroup());

			return ribbonTab;
		}

		private XElement GetDashRibbonInsertGroup()
		{
			XElement insertGroup = CreateGroup("TalmeVio.Ribbon.DashInsertGroup", TextResources.GetString("mnugroupInsert"));
			// Every insert button is large and uses the getEnabled callback, so each id goes into
			// the dynamic list.
			insertGroup.Add(AddRibbonButton("dashInsertGrid", "", "", true, true, true, true),
				AddRibbonButton("dashInsertSmallMultiple", "", "", true, true, true, true),
				AddRibbonButton("dashInsertMap", "", "", true, true, true, true),
				AddRibbonButton("dashInsertViewport", "", "", true, true, true, true),
				AddRibbonButton("dashInsertPagedViewport", "", "", true, true, true, true),
				AddRibbonButton("dashInsertRepeater", "", "", true, true, true, true),
				AddRibbonButton("dashInsertTreemap", "", "", true, true, true, true),
				AddRibbonSeparator(),
				AddRibbonButton("dashInsertComboBox", "", "", true, true, true, true),
				AddRibbonButton("dashRibInsertTextBox", "", "", true, true, true, true),
				AddRibbonButton("dashInsertSlicerList", "", "", true, true, true, true),
				AddRibbonButton("dashInsertWidget", "", "", true, true, true, true),
				AddRibbonSeparator(),
				AddRibbonButton("dashRibInsertExisting", "", "", true, true, true, true),
				AddRibbonSeparator(),
				AddRibbonToggleButton("dashRibAutoCategoryMode", "", "", true, true, true, true)
				);

			return insertGroup;
		}

		private XElement GetDashRibbonDesignGroup()
		{
			XElement designGroup = CreateGroup("TalmeVio.Ribbon.DashDesginGroup", TextResources.GetString("mnugroupDesign"));
			// Groups the dashboard edit, move, orientation and split buttons, each large and
			// driven by the getEnabled callback.
			designGroup.Add(AddRibbonButton("dashRibEdit", "", "", true, true, true, true),
				AddRibbonSeparator(),
				AddRibbonButton("dashRibMove", "", "", true, true, true, true),
				AddRibbonSeparator(),
				AddRibbonButton("dashRibHorizontal", "", "", true, true, true, true),
				AddRibbonButton("dashRibVertical", "", "", true, true, true, true),
				AddRibbonButton("dashRibSplitToggle", "", "", true, true, true, true),
				AddRibbonButton("dashRibSplitSwap", "", "", true, true, true, true)
				);

			return designGroup;
		}

		private XElement GetDashRibbonInteractionGroup()
		{
			XElement interactionGroup = CreateGroup("TalmeVio.Ribbon.DashInteractionGroup", TextResources.GetString("mnugroupInteraction"));
			// The design-mode toggle and zoom button have static enabled states, so neither is
			// recorded in the dynamic list.
			interactionGroup.Add(AddRibbonToggleButton("dashRibDesignMode", "", "", true, true, true, false),
				AddRibbonButton("dashRibZoom", "", "", true, true, true, false)
			);
			return interactionGroup;
		}

		private XElement GetDashRibbonDataGroup()
		{
			// The group passes OnGetDashboardGroupVisible to CreateGroup. Its style gallery is
			// built inline rather than through AddRibbonGallery because it uses the dashboard
			// style callbacks; it has two columns, no image and normal size.
			XElement dataGroup = CreateGroup("TalmeVio.Ribbon.DashDataGroup", TextResources.GetString("mnugroupData"), "OnGetDashboardGroupVisible");
			var ns = GetCustomUiNamespace();
			dataGroup.Add(AddRibbonButton("dashRibViewData", null, null, true, true, true, false),
				new XElement(ns + "gallery",
					new XAttribute("id", "Sompldogespldogespldgoe"),
					new XAttribute("label", TextResources.GetString("mnugroupGridFormatGallery")),
					new XAttribute("columns", "2"),
					new XAttribute("onAction", "OnDashRibbonStyleAction"),
					new XAttribute("getItemCount", "OnDashRibbonStyleItemCount"),
					new XAttribute("getItemImage", "OnDashRibbonStyleItemImage"),
					new XAttribute("getItemLabel", "OnDashRibbonStyleItemLabel")
				)
			);

			return dataGroup;
		}

	}
}
