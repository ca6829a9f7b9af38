/*
 * Contract that turns model items, grid or table linked named ranges, or any view-model object
 * into display captions; range overloads also take engine and connection.
 */
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.View
{
    public interface ICaptionProvider
    {
        string GetCaption(IGuidObject item);
        string GetCaption(LinkedNamedRange<Grid.NamedRangeTypes> linkedNamedRange, DataEngine de, Connection conn);
        string GetCaption(LinkedNamedRange<Table.NamedRangeTypes> linkedNamedRange, DataEngine de, Connection conn, Table table);
        string GetCaption(object vm);
    }
}
