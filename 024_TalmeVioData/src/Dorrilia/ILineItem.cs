/*
 * Read-only view of a line item: ids, format, style, breakback flag and dimension names.
 */
namespace TalmeVio.Data.Dorrilia
{
    internal interface ILineItem
    {
        string Id { get; }
        string Name { get; }
        NumberFormat Format { get; }
        string Style { get; }
        bool breakbackEnabled { get; }
        string[] Dimensions { get; }
    }
}
