/*
 * Results of the two list-item mutations, one class pair for each mutation field name,
 * addListItems or addItemsToNumberedList. Both responses implement IAddListItemsResponse through
 * an explicit Result property, so a caller reads the created ListItem array the same way whichever
 * mutation ran.
 */
using System.Diagnostics;

namespace TalmeVio.Data.Dorrilia.GraphQL
{
    public interface IAddListItemsResponse
    {
        IAddListItemsResult Result { get; }
    }

    public interface IAddListItemsResult
    {
        ListItem[] Items { get; }
    }

    public class AddListItemsResponse : IAddListItemsResponse
    {
        public AddListItemsResult AddListItems { get; set; }
        /// <summary>
        /// Explicit implementation: Result shows only through the interface and returns the same
        /// object as AddListItems, or null when that field was not filled.
        /// </summary>
        IAddListItemsResult IAddListItemsResponse.Result => AddListItems;
    }

    public class AddListItemsResult : IAddListItemsResult
    {
        public ListItem[] Items { get; set; }
    }

    public class AddNumberedListItemsResponse : IAddListItemsResponse
    {
        public AddNumberedListItemsResult AddItemsToNumberedList { get; set; }
        IAddListItemsResult IAddListItemsResponse.Result => AddItemsToNumberedList;
    }

    public class AddNumberedListItemsResult : IAddListItemsResult
    {
        public ListItem[] Items { get; set; }
    }

    [DebuggerDisplay("{name} - {entityLongId}")]
    public class ListItem : Entity
    {
        public string code;
    }
}
