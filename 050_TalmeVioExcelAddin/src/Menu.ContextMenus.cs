/*
 * Builds the Office custom-UI XML for the add-in's cell context menus and answers the callbacks
 * Office makes when it shows them. The Add* methods create contextMenu, menu, dynamicMenu, button
 * and menuSeparator elements under a parent SubMenuInfo. Each control gets a "tag|parameter"
 * string, and its parent's id is recorded in three dictionaries keyed by child. Later, the
 * GetContextMenuItem* callbacks parse a control's tag back into tag and parameter and ask
 * GetUpdatedMenuInfo for the current caption, enabled and visible state. Visibility of a submenu
 * also depends on its descendants, which GetAllDescendantTags finds by walking those parent
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Model;
using System.Xml.Linq;
using Microsoft.Office.Core;
using TalmeVio.Extensions;
using TalmeVio.Resources;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Controller;
using TalmeVio.View;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.Extensions;
using TalmeVio.Model.Menus;
using TalmeVio.Data.Sql;

namespace TalmeVio.Excel.Addin
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class Menu : IDisposable
    {
        /// <summary>
        /// Decides whether a dynamic cell menu has content, so an empty expand-to or drill-to
        /// submenu can be suppressed. Unrecognised tags leave menu null and report true, so only
        /// the two form-group tags can ever answer false.
        /// </summary>
        private bool DynamicCellMenuHasChildren(string tagString) {

            string tag, parameter;

            ParseTagString(tagString, out tag, out parameter);

            MenuItem menu = null;

            switch(tag) {
            case "formgroupExpandTo":
                // Both cases build the real child menu for the active cell, so the answer reflects
                // the current selection rather than a cached structure.
                menu = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID).GetFlexMemberExpandToMenu(m_oWorkbookSet.ActiveCell);
                break;
            case "formgroupDrillTo":
                menu = new MenuBuilder(m_oWorkbookSet.DataEngine, TextResources.LangID).GetLazyFlexMemberDrillToMenu(m_oWorkbookSet.ActiveCell, GetDimensionSortOrder());
                break;
            }

            // True when no menu was built, or when the built menu has at least one child.
            return menu == null || menu.ChildItems.Any();
        }

        #region Menu Creation Methods

        private SubMenuInfo AddMainSubMenu(string key, string parentMenuId, out SubMenuInfo parent, string caption = null) {
            return AddMainSubMenu_Xml(key, parentMenuId, out parent, caption);
        }

        private SubMenuInfo AddSubMenu(string key, SubMenuInfo parent, bool beginGroup = false, string caption = null) {
            // A null caption falls back to the resource string for the key. The submenu stores its
            // parent link, so GetAllDescendantTags can reach it.
            return AddSubMenu_Xml(key, parent, beginGroup, caption ?? TextResources.GetString(key), true, null, true);
        }

        private MenuItemInfo AddMenuItem(string key, SubMenuInfo parent, bool beginGroup = false, string parameter = null, bool dynamicGetCaption = false) {
            // Passes a null tag, so AddMenuItem_Xml replaces it with the key. A key "mnuCopy" with
            // no parameter yields the tag string "mnuCopy|".
            return AddMenuItem_Xml(key, parent, dynamicGetCaption, TextResources.GetString(key), beginGroup, null, parameter);
        }
        #endregion Menu Creation Methods

        #region XML Methods

        /// <summary>
        /// Wraps one add-in submenu in a contextMenu element that targets the built-in Office menu
        /// whose idMso is parentMenuId. That wrapper is returned through parent so callers can add
        /// further controls beside the submenu.
        /// </summary>
        private SubMenuInfo AddMainSubMenu_Xml(string key, string parentMenuId, out SubMenuInfo parent, string caption) {

            parent = new SubMenuInfo(new XElement(GetCustomUiNamespace() + "contextMenu",
                new XAttribute("idMso", parentMenuId)));

            // The wrapper has no id attribute, so this top-level submenu records no parent in
            // _menuSubMenuParents.
            SubMenuInfo result = AddSubMenu(key, parent, false, caption);

            // When the user setting asks for the menu at the top, both the submenu and a following
            // separator are anchored before the built-in Cut control, placing them above Office's
            // own items.
            if(m_oWorkbookSet.UserSettings.RightClickMenuAtTop) {
                result.CustomUiElement.Add(new XAttribute("insertBeforeMso", "Cut"));
                AddMenuSeparator_Xml(parent).Add(new XAttribute("insertBeforeMso", "Cut"));
            }

            return result;
        }

        /// <summary>
        /// Walks a MenuItem tree recursively and turns it into XML. A separator item adds no
        /// element itself; it only sets beginGroup, so the next control gets a menuSeparator in
        /// front of it.
        /// </summary>
        private void AddMenuItems_Xml(MenuItem baseItem, SubMenuInfo menu, string subMenuGetContentCallback, string menuItemTag) {
            bool beginGroup = false;

            foreach(MenuItem item in baseItem.ChildItems) {
                if(item.IsSeparator) {
                    beginGroup = true;
                }
                else if(item.ChildItems.Count > 0) {

                    // An item with children becomes a static submenu with a random GUID key. Its
                    // parent link is not stored, so such submenus are not found by
                    // GetAllDescendantTags.
                    SubMenuInfo subMenu = AddSubMenu_Xml(Guid.NewGuid().ToString(), menu, beginGroup, item.Caption, item.Enabled, item.ImageKey, false);

                    AddMenuItems_Xml(item, subMenu, subMenuGetContentCallback, menuItemTag);
                }
                else if(item.IsMenu && subMenuGetContentCallback != null) {
                    // A childless item flagged as a menu becomes a dynamicMenu. Office fills it
                    // later through the named getContent callback, with the item's Key as the tag
                    // parameter.
                    AddDynamicMenu_Xml(Guid.NewGuid().ToString(), menu, beginGroup, item.Caption, item.Key, false, item.Enabled, true, true, item.ImageKey, subMenuGetContentCallback);
                }
                else {
                    AddMenuItem_Xml(menu, item, beginGroup, item.ImageKey, menuItemTag);
                    beginGroup = false;
                }
            }

        }

        /// <summary>
        /// Creates a menu element. storeParentInfo controls whether its id is linked to the
        /// parent's id for later descendant lookups.
        /// </summary>
        private SubMenuInfo AddSubMenu_Xml(string key, SubMenuInfo parent, bool beginGroup, string caption, bool enabled, string imageKey, bool storeParentInfo) {

            // create the menu
            XElement menu = new XElement(GetCustomUiNamespace() + "menu");

            // only set the id or caption if one is given
            // blank submenus are used to hold dynamic content so we don't want the default 'menu' caption that would be given if nothing is set
            if(!string.IsNullOrEmpty(key)) {
                menu.Add(
                    new XAttribute("id", "menu" + key),
                    new XAttribute("label", caption),
                    new XAttribute("enabled", enabled.ToString().ToLower()),
                    string.IsNullOrEmpty(imageKey) ? null : new XAttribute("image", imageKey),
                    new XAttribute("tag", CreateTagString(key, null)),
                    new XAttribute("getVisible", "OnCellMenuGetVisible"));
            }

            // add the sub this menu to the parent
            if(parent != null) {

                // if we are starting the group put in a separator
                if(beginGroup) {
                    // The separator is added to the parent before the submenu, so it appears
                    // directly above it.
                    AddMenuSeparator_Xml(parent);
                }

                // add this submenu to the parent menu
                parent.CustomUiElement.Add(menu);

                // store the parent submenu in the dictionary
                if(storeParentInfo) {
                    XAttribute attParentMenuId = parent.CustomUiElement.Attribute("id");
                    if(attParentMenuId != null) {
                        // Keyed by this submenu's own id ("menu" + key), which is the same form
                        // GetAllDescendantTags receives when it recurses into submenus.
                        _menuSubMenuParents["menu" + key] = attParentMenuId.Value;
                    }
                }
            }

            return new SubMenuInfo(menu);

        }

        private MenuItemInfo AddMenuItem_Xml(SubMenuInfo parent, MenuItem menuItem, bool beginGroup, string imageKey, string tag, bool dynamicGetCaption = false) {
            // Buttons made from MenuItem objects get a GUID key and keep the given tag unaltered,
            // with the item's Key as parameter. They use a static enabled state and always-visible
            // state, and do not record their parent.
            return AddMenuItem_Xml(Guid.NewGuid().ToString(), parent, dynamicGetCaption, menuItem.Caption, beginGroup, tag, menuItem.Key, false, false, menuItem.Enabled, false, true, imageKey, false);
        }

        /// <summary>
        /// Creates a button whose callbacks all route to the OnCellMenu* handlers. The tag string
        /// is the only link between an Office control and the item it represents.
        /// </summary>
        private MenuItemInfo AddMenuItem_Xml(string key, SubMenuInfo parent, bool dynamicGetCaption, string staticCaption, bool beginGroup, string tag, string parameter, bool doDynamicFavouriteMagicToTag = true, bool dynamicGetEnabled = true, bool staticEnabled = true, bool dynamicGetVisible = true, bool staticVisible = true, string imageKey = null, bool storeParentInfo = true) {

            // Keys beginning with "grid" are recorded with their original tag, or "", before the
            // tag is rewritten below.
            if(key.StartsWith("grid")) {
                m_oRightClickGridItems.Add(key, tag != null ? tag.ToString() : "");
            }

            if(doDynamicFavouriteMagicToTag) {
                // Work out choose tag depending on what this is
                if(tag != null)   // optimization to save hashing GUIDs
                {
                    // The DynFormat parameter keeps the tag readable with a "dyn" prefix. Any
                    // other supplied tag is replaced by "fav" plus its hash code; for example, tag
                    // "Sales" becomes "fav" followed by the hash digits.
                    if(parameter == "DynFormat") {
                        tag = "dyn" + tag;
                    }
                    else {
                        tag = "fav" + tag.GetHashCode().ToString();
                    }
                }
                else {
                    // Without a tag, the key itself becomes the tag, so GetUpdatedMenuInfo can
                    // identify the item by key.
                    tag = key;
                }
            }

            string tagString = CreateTagString(tag, parameter);

            // create the menu item
            var el = new XElement(GetCustomUiNamespace() + "button",
                new XAttribute("id", "menu" + key),
                dynamicGetCaption ? new XAttribute("getLabel", "OnCellMenuGetCaption") : new XAttribute("label", staticCaption),
                string.IsNullOrEmpty(imageKey) ? null : new XAttribute("image", imageKey),
                new XAttribute("tag", tagString),
                new XAttribute("onAction", "OnCellMenuActionCallback"),
                dynamicGetEnabled ? new XAttribute("getEnabled", "OnCellMenuGetEnabled") : new XAttribute("enabled", staticEnabled.ToString().ToLower()),
                dynamicGetVisible ? new XAttribute("getVisible", "OnCellMenuGetVisible") : new XAttribute("visible", staticVisible.ToString().ToLower()));

            // add the menu item to it's parent menu
            if(parent != null) {

                // if we are starting the group put in a separator
                if(beginGroup) {
                    AddMenuSeparator_Xml(parent);
                }

                // add the menu item the parent sub menu
                parent.CustomUiElement.Add(el);

                // store the parent submenu in the dictionary
                if(storeParentInfo) {
                    XAttribute attParentMenuId = parent.CustomUiElement.Attribute("id");
                    if(attParentMenuId != null) {
                        // Keyed by the full tag string, because descendant tags are later passed
                        // straight back into the enabled and visible checks.
                        _menuItemParents[tagString] = attParentMenuId.Value;
                    }
                }
            }

            return new MenuItemInfo(el);
        }

        /// <summary>
        /// Creates a dynamicMenu whose children Office requests through getContentCallbackName.
        /// Unlike buttons, its enabled callback is OnDynamicCellMenuGetEnabled, and it always
        /// records its parent when the parent has an id.
        /// </summary>
        private MenuItemInfo AddDynamicMenu_Xml(string key, SubMenuInfo parent, bool beginGroup, string caption, string parameter, bool dynamicGetEnabled = true, bool staticEnabled = true, bool dynamicGetVisible = true, bool staticVisible = true, string imageKey = null, string getContentCallbackName = "OnGetContent") {

            if(key.StartsWith("grid")) {
                m_oRightClickGridItems.Add(key, "");
            }

            // The key itself is the tag, with no favourite rewriting.
            string tagString = CreateTagString(key, parameter);

            XElement XMLMenu = new XElement(GetCustomUiNamespace() + "dynamicMenu",
            new XAttribute("id", "menu" + key),
                new XAttribute("label", caption),
                string.IsNullOrEmpty(imageKey) ? null : new XAttribute("image", imageKey),
                new XAttribute("tag", tagString),
                dynamicGetEnabled ? new XAttribute("getEnabled", "OnDynamicCellMenuGetEnabled") : new XAttribute("enabled", staticEnabled.ToString().ToLower()),
                dynamicGetVisible ? new XAttribute("getVisible", "OnCellMenuGetVisible") : new XAttribute("visible", staticVisible.ToString().ToLower()),
                new XAttribute("getContent", getContentCallbackName));

            if(parent != null) {

                // if we are starting the group put in a separator
                if(beginGroup) {
                    AddMenuSeparator_Xml(parent);
                }

                // add the menu to our parent
                parent.CustomUiElement.Add(XMLMenu);

                // store the parent submenu in the dictionary
                XAttribute attParentMenuId = parent.CustomUiElement.Attribute("id");
                if(attParentMenuId != null) {
                    _menuDynamicSubMenuParents[tagString] = attParentMenuId.Value;
                }
            }

            return new MenuItemInfo(XMLMenu);
        }

        private XElement AddMenuSeparator_Xml(SubMenuInfo parent) {

            // A counter gives each separator a distinct id within this instance, since custom-UI
            // ids must not repeat.
            var element = new XElement(GetCustomUiNamespace() + "menuSeparator",
                new XAttribute("id", "xl3separator" + _separatorId++));

            if(parent != null) {
                parent.CustomUiElement.Add(element);
            }

            return element;
        }

        private string CreateTagString(string tag, string parameter) {
            // Produces the "tag|parameter" string that ParseTagString reverses. A null parameter
            // formats as empty, so ("mnuCopy", null) gives "mnuCopy|".
            return string.Format("{0}|{1}", tag, parameter);
        }

        private void ParseTagString(string tagString, out string tag, out string parameter) {

            if(string.IsNullOrEmpty(tagString)) {
                tag = parameter = null;
                return;
            }

            // Splits at the first '|' only, so a parameter that itself contains '|' stays whole.
            // For example, "a|b|c" gives tag "a" and parameter "b|c".
            var arr = tagString.Split(new[] { '|' }, 2);
            tag = arr[0];
            parameter = arr[1];
        }
        #endregion XML Support Methods

        #region Context Menu

        internal string GetContextMenuItemCaption(IRibbonControl control) {
            return GetContextMenuItemCaption(control.Tag);
        }

        private string GetContextMenuItemCaption(string tagString) {

            // The creation context is fetched fresh on every callback, so answers follow the
            // current selection.
            var context = GetMenuCreationContext();

            // tag is a [tag|param] string
            string tag, parameter;
            ParseTagString(tagString, out tag, out parameter);

            var itemInfo = new MenuItemCreationInfo(tag, parameter, null);

            // An empty or null control tag leaves itemInfo unchanged, and its default caption is
            // returned.
            if(itemInfo.Tag != null) {
                GetUpdatedMenuInfo(context, itemInfo);
            }

            return itemInfo.Caption;
        }

        internal bool GetContextMenuItemEnabled(IRibbonControl control) {
            return GetContextMenuItemEnabled(control.Tag);
        }

        private bool GetContextMenuItemEnabled(string tagString) {

            var context = GetMenuCreationContext();

            string tag, parameter;
            ParseTagString(tagString, out tag, out parameter);

            var itemInfo = new MenuItemCreationInfo(tag, parameter, null);

            if(itemInfo.Tag != null) {
                GetUpdatedMenuInfo(context, itemInfo);

            }

            // Hidden items report as disabled too, which lets the descendant check below test both
            // conditions through this one call.
            return itemInfo.Enabled && itemInfo.Visible;
        }

        internal bool GetContextMenuItemVisible(IRibbonControl control) {
            return GetContextMenuItemVisible(control.Id, control.Tag);
        }

        internal bool GetContextMenuItemVisible(string id, string tagString) {

            var context = GetMenuCreationContext();

            // The id is "menu" plus the key. For the picture-link item, the single selected shape
            // is looked up by name in the sheet's PictureLinks, so GetUpdatedMenuInfo can judge
            // that link.
            if(id == "menumnuEditPictureLink") {
                //Text box on the Add-In e.g. Picture 1
                try {
                    // Reading Selection.ShapeRange can throw when the selection is not a shape,
                    // which the catch turns into a null link.
                    Excel.ShapeRange shapeRange = m_oWorkbookSet.Application.Selection.ShapeRange as Excel.ShapeRange;
                    //A shape is selected
                    if(shapeRange != null && shapeRange.Count == 1) {
                        Excel.Shape excelShape = shapeRange.Item(1);
                        PictureLink pictureLink = m_oWorkbookSet.ActiveSheet.PictureLinks[excelShape.Name];
                        context.PictureLink = pictureLink;
                    }
                }
                catch {
                    // Reset the last picture link to prevent subsequent calls to OnCellMenuGetVisible from using the wrong one
                    context.PictureLink = null;
                }


            }

            string tag, parameter;
            ParseTagString(tagString, out tag, out parameter);

            var itemInfo = new MenuItemCreationInfo(tag, parameter, null);

            if(itemInfo.Tag != null) {
                GetUpdatedMenuInfo(context, itemInfo);
            }

            // A null id marks a call for a descendant from the check below. Only the item's own
            // visibility is returned, and there is no further recursion by id.
            if(id == null) {
                return itemInfo.Visible;
            }

            if(itemInfo.Visible) {
                // the item is visible but if it's enabled state is 'pending' we recurse through the child items to make sure at least one of them is actually visible and enabled before we allow ourselves to appear visible
                var descendantTags = GetAllDescendantTags(id);
                // A visible menu with no recorded descendants shows as-is. Otherwise it shows only
                // if at least one descendant tag is both enabled and visible, so menus whose every
                // child is hidden stay hidden.
                if(!descendantTags.Any() || descendantTags.Any(descendantTag => (GetContextMenuItemEnabled(descendantTag) && GetContextMenuItemVisible(null, descendantTag)))) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects the tag strings of every button and dynamic menu under a menu id. Nested
        /// submenus recorded in _menuSubMenuParents are followed recursively; the submenus
        /// themselves are not added.
        /// </summary>
        private List<string> GetAllDescendantTags(string menuId) {

            if(_menuDescendantTagsCache == null) {
                _menuDescendantTagsCache = new Dictionary<string, List<string>>();
            }

            List<string> existingValue;
            // The first result for each id is stored and reused by later lookups of that id.
            if(!_menuDescendantTagsCache.TryGetValue(menuId, out existingValue)) {

                existingValue = new List<string>();

                // For example, if submenu "menuB" has parent "menuA" and button "x|" has parent
                // "menuB", then the lookup for "menuA" returns ["x|"].
                foreach(var subMenu in _menuSubMenuParents.Where(p => p.Value == menuId).Select(p => p.Key)) {
                    existingValue.AddRange(GetAllDescendantTags(subMenu));
                }

                existingValue.AddRange(_menuItemParents.Where(p => p.Value == menuId).Select(p => p.Key));

                existingValue.AddRange(_menuDynamicSubMenuParents.Where(p => p.Value == menuId).Select(p => p.Key));

                _menuDescendantTagsCache[menuId] = existingValue;

            }

            return existingValue;
        }

        private void SetupChartRightClickMenu() {

        }

        private void SetupRightClickMenu() {

            // Resets the record of grid-prefixed items kept by AddMenuItem_Xml and
            // AddDynamicMenu_Xml.
            m_oRightClickGridItems.Clear();

        }

        #endregion Context Menu
    }

}
