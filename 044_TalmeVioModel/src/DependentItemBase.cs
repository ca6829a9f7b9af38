/*
 * Abstract serialisable base holding the item type, ID and sheet name shared by dependent items;
 * the debugger display shows these three values.
 */
using System.Diagnostics;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    [DebuggerDisplay("{ItemType} - {SheetName} - {ID}")]
    public abstract class DependentItemBase : SerialisableObject
    {
        public DependentItem.ItemTypes ItemType { get; set; }

        public string ID { get; set; }

        public string SheetName { get; set; }

    }
}
