/*
 * A name and value pair used to restrict an XMLA schema query.
 */
namespace TalmeVio.Data.AnalysisServices.Xmla
{
    public interface IXmlaRestriction
    {
        string Name { get; set; }

        object Value { get; set; }
    }
}
