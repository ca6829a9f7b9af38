using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public partial class CubeCommentSearch
    {
        /// <summary>
        /// Object which holds a potential search term
        /// </summary>
        internal class GridCommentSearchTerm : INotifyPropertyChanged
        {
            /// <summary>
            /// Only Comparer and Value raise PropertyChanged, so only their changes made in code
            /// are pushed to the bound grid cells. Changes to Item and the other properties raise
            /// no notification.
            /// </summary>
            private GridCommentSearchCriteria _comparer;
            private string _value;

            /// <summary>
            /// Get or set the search item
            /// </summary>
            public GridCommentSearchItem Item { get; set; }
            /// <summary>
            /// Get or set the way in which the search item will be judged
            /// </summary>
            public GridCommentSearchCriteria Comparer
            {
                get
                {
                    return _comparer;
                }
                set
                {
                    _comparer = value;
                    Updated("Comparer");
                }
            }
            /// <summary>
            /// Get or set the value that needs to be met/exceeded/contained etc, for the search to meet this criteria
            /// </summary>
            public string Value 
            {
                get
                {
                    return _value;
                }
                set
                {
                    _value = value;
                    Updated("Value");
                }
            }
            /// <summary>
            /// Get or set whether a date has already been selected
            /// </summary>
            public bool DateSet{get;set;}
            /// <summary>
            /// if comment by member is combine hierarchy then it might be default member(eg a measure with value "*Input")
            /// </summary>
            public string Member {get;set;}
            /// <summary>
            /// whether is default member
            /// </summary>
            public bool IsDefaultMember { get; set; }
            /// <summary>
            /// Get or set the first date in a criteria that requires 2 dates
            /// </summary>
            public DateTime DateFrom { get; set; }
            /// <summary>
            /// Get or set the second date in a criteria that requires 2 dates
            /// </summary>
            public DateTime DateTo { get; set; }

            /// <summary>
            /// The null check covers the case where nothing has subscribed yet, such as a term not
            /// bound to the grid.
            /// </summary>
            private void Updated(string property)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(property));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Data item that will be added to the column choices of search term - the thing to search
        /// </summary>
        internal class GridCommentSearchItem
        {
            /// <summary>
            /// The kind of column to search e.g. the text in the comment, the created/updated date and by, or a member
            /// </summary>
            public GridCommentSearchItemType ItemType { get; set; }

            /// <summary>
            /// Hierarchy that the comment is applying to (only valid for combine hierarchy) 
            /// </summary>
            public string Hierarchy { get; set; }

            /// <summary>
            /// hierarchyProp[HIERARCHY_CAPTION]
            /// </summary>
            private string HierarchyCaption { get; set; }

            /// <summary>
            /// Create a comment search item
            /// </summary>
            /// <param name="itemType"></param>
            public GridCommentSearchItem(GridCommentSearchItemType itemType)
            {
                // Items made this way have no Hierarchy. This constructor is used for the fixed
                // comment fields.
                ItemType = itemType;
            }
            /// <summary>
            /// Create a member search item for a hierarchy
            /// </summary>
            /// <param name="hierarchy"></param>
            /// <param name="caption"></param>
            public GridCommentSearchItem(string hierarchy,string caption)
            {
                // A member item is identified by Hierarchy. The caption is used only for display.
                ItemType = GridCommentSearchItemType.Member;
                Hierarchy = hierarchy;
                HierarchyCaption = caption;
            }
            /// <summary>
            /// Get the value of hte item
            /// </summary>
            public GridCommentSearchItem ValueMember
            {
                get
                {
                    // Returning the item itself makes the combo cell's value the whole object
                    // rather than a key.
                    return this;
                }
            }
            /// <summary>
            /// Get the text to display in the combo box
            /// </summary>
            public string DisplayMember
            {
                get
                {
                    // An empty caption falls back to the resource text. For example, CreatedBy
                    // reads key "gridCommentSearchCreatedBy", and a member without a caption reads
                    // "gridCommentSearchMember".
                    if (ItemType == GridCommentSearchItemType.Member && !string.IsNullOrEmpty(HierarchyCaption))
                    {
                        return HierarchyCaption; 
                    }
                    else
                    {
                        return Resources.TextResources.GetString("gridCommentSearch" + ItemType.ToString());
                    }
                    
                }
            }

            /// <summary>
            /// Utility method to create items from item types
            /// </summary>
            /// <param name="itemTypes"></param>
            /// <returns></returns>
            public static List<GridCommentSearchItem> CreateItems(params GridCommentSearchItemType[] itemTypes)
            {
                // One new item is created per type. Passing duplicate types yields duplicate
                // entries.
                return itemTypes.Select(type => new GridCommentSearchItem(type)).ToList();
            }

            /// <summary>
            /// .NET Method to say when two items are the same
            /// </summary>
            /// <param name="obj"></param>
            /// <returns></returns>
            public override bool Equals(object obj)
            {
                // Equality lets a bound value match a different instance in the combo list. Member
                // items compare by hierarchy only and ignore the caption. All other items compare
                // by ItemType.
                GridCommentSearchItem o = obj as GridCommentSearchItem;
                if (o == null)
                {
                    return false;
                }
                else if (ItemType == GridCommentSearchItemType.Member && o.ItemType == GridCommentSearchItemType.Member)
                {
                    return Hierarchy == o.Hierarchy;
                }
                return ItemType == o.ItemType;

            }
            public override int GetHashCode()
            {
                // The hash is kept consistent with Equals: member items hash by Hierarchy and all
                // others by ItemType.
                if (ItemType == GridCommentSearchItemType.Member)
                {
                    return Hierarchy.GetHashCode();
                } 
                else
                {
                    return ItemType.GetHashCode();
                }
            }
        }

        /// <summary>
        /// Object which holds the data for a possible test of the comment search term
        /// </summary>
        internal class GridCommentSearchCriteria
        {
            /// <summary>
            /// Get or set the comparison type (e.g. equals, or contains)
            /// </summary>
            public GridCommentSearchCriteriaType CriteriaType { get; set; }

            /// <summary>
            /// Create a comparer
            /// </summary>
            /// <param name="type"></param>
            public GridCommentSearchCriteria(GridCommentSearchCriteriaType type)
            {
                // Instances are made freely, as in the item dropdown handler. They are matched to
                // list entries through Equals, not by reference.
                CriteriaType = type;
            }
            /// <summary>
            /// Get the value or a new item
            /// </summary>
            public GridCommentSearchCriteria ValueMember
            {
                // Returning itself makes the comparer object the combo cell's value, as for search
                // items.
                get
                {
                    return this;
                }
            }
            /// <summary>
            /// Get the text to display in the combo box
            /// </summary>
            public string DisplayMember
            {
                get 
                {
                    // The resource key is "gridCommentSearch" plus the enum name. For example,
                    // Between reads "gridCommentSearchBetween".
                    return Resources.TextResources.GetString("gridCommentSearch" + CriteriaType.ToString());
                }
            }

            /// <summary>
            /// Utility function to create items from list of enum
            /// </summary>
            /// <param name="types"></param>
            /// <returns></returns>
            public static List<GridCommentSearchCriteria> CreateItems(params GridCommentSearchCriteriaType[] types)
            {
               return types.Select(type => new GridCommentSearchCriteria(type)).ToList();
            }
            /// <summary>
            /// Object method for comparison - two items are equal if they are the same type
            /// </summary>
            /// <param name="obj"></param>
            /// <returns></returns>
            public override bool Equals(object obj)
            {
                // Two comparers are equal when their CriteriaType matches, which lets a stored
                // comparer select the matching entry in a narrowed list.
                GridCommentSearchCriteria o = obj as GridCommentSearchCriteria;
                if (o == null)
                {
                    return false;
                }
                return CriteriaType == o.CriteriaType;
            }
            /// <summary>
            /// object method for hashing
            /// </summary>
            /// <returns></returns>
            public override int GetHashCode()
            {
                return CriteriaType.GetHashCode();
            }
        }
    }
}
