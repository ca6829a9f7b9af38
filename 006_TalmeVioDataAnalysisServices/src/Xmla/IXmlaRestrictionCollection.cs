/*
 * List of restrictions, with a helper that adds one from a name and value.
 */
namespace TalmeVio.Data.AnalysisServices.Xmla
{
    public interface IXmlaRestrictionCollection : System.Collections.Generic.IList<IXmlaRestriction>
    {
        IXmlaRestriction Add(string name, object value);
    }
}
