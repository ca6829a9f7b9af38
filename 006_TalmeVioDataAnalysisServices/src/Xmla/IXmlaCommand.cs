/*
 * Extends a standard data command with XML reader results and XMLA properties.
 */
using System.Data;

namespace TalmeVio.Data.AnalysisServices.Xmla
{
    public interface IXmlaCommand : IDbCommand
    {
        System.Xml.XmlReader ExecuteXmlReader();

        IXmlaPropertyCollection Properties { get; }
    }
}
