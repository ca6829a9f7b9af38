/*
 * Adds Ctrl-click multi-selection to a WPF TreeView whose items are
 * ListItemWithChildrenViewModelBase view models, keeping its own list of selected items. On each
 * SelectedItemChanged, a Ctrl-click re-marks earlier items as selected while the non-public
 * IsSelectionChangeActive property is forced true. A plain click deselects every other listed item
 * and empties the list. Clicking an item already in the list toggles it off.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Utility
{
    internal static class TreeviewUtility
    {
        //allow holding ctrl key to select multi items
        private static readonly PropertyInfo IsSelectionChangeActiveProperty = typeof(TreeView).GetProperty("IsSelectionChangeActive", BindingFlags.NonPublic | BindingFlags.Instance);
        public static void AllowMultiSelection(TreeView treeView)
        {
            // If reflection finds no such property on TreeView, no handler is attached and the
            // tree keeps single selection.
            if (IsSelectionChangeActiveProperty == null)
            {
                return;
            }

            // The handler closure captures this list, so each call keeps a separate list for its
            // tree as long as the handler lives.
            var selectedItems = new System.Collections.Generic.List<ListItemWithChildrenViewModelBase>();
            treeView.SelectedItemChanged += (a, b) =>
            {
                if (!(treeView.SelectedItem is ListItemWithChildrenViewModelBase treeViewItem))
                {
                    return;
                }
                else
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        // Set the IsSelectionChangeActive to true to prevent the
                        // TreeView.SelectedValuePath from updating itself and messing up our
                        // nice multi-select party
                        bool isSelectionChangeActive = (bool)IsSelectionChangeActiveProperty.GetValue(treeView, null);
                        // The previous value is read first and put back afterwards, so the
                        // override lasts only while earlier items are re-selected.
                        IsSelectionChangeActiveProperty.SetValue(treeView, true, null);
                        selectedItems.ForEach(item => item.IsSelected = true);
                        IsSelectionChangeActiveProperty.SetValue(treeView, isSelectionChangeActive, null);
                    }
                    else
                    {
                        // Normal selection
                        selectedItems.ForEach(item => item.IsSelected = (item == treeViewItem));
                        selectedItems.Clear();
                    }

                    // The plain-click branch has just emptied the list, so the removal branch is
                    // reached only on a Ctrl-click of an item already listed.
                    if (selectedItems.Contains(treeViewItem) == false)
                    {
                        selectedItems.Add(treeViewItem);
                    }
                    //Remove my item so my ctrl click behaviours mirror those in any explorer i.e ctrl click toggle
                    else
                    {
                        treeViewItem.IsSelected = false;
                        selectedItems.Remove(treeViewItem);
                    }
                }
            };
        }
    }
}
