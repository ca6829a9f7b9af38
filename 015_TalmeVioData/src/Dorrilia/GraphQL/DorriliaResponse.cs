/*
 * Two mutation responses, one for ordinary lists and one for numbered lists, wrap their added
 * items under differently named properties. Each maps its property onto the shared
 * IAddListItemsResponse.Result through an explicit interface implementation, so callers read the
 * added ListItem array the same way for both.
 */
using Newtonsoft.Json;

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


    [System.Diagnostics.DebuggerDisplay("{name} - {entityLongId}")]
    public class ListItem : Entity
    {
        /// <summary>
        /// Adds the item code to the inherited name and entityLongId.
        /// </summary>
        public string code;
    }
}
