/*
 * Read-only view of a line item's id, name, format, style, breakback flag and dimensions.
 */
namespace TalmeVio.Data.Dorrilia
{
    interface ILineItem
    {
        string Id { get; }
        string Name { get; }
        NumberFormat Format { get; }
        string Style { get; }
        bool breakbackEnabled { get; }
        string[] Dimensions { get; }
    }
}
