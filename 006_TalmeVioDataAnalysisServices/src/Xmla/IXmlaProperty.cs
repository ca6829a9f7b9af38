/*
 * A named, namespaced value sent as an XMLA property.
 */
namespace TalmeVio.Data.AnalysisServices.Xmla
{
    public interface IXmlaProperty
    {
        string Name { get; set; }

        string Namespace { get; set; }

        object Value { get; set; }
    }
}
