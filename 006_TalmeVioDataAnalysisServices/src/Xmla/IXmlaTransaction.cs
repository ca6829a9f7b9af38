using System.Data;

namespace TalmeVio.Data.AnalysisServices.Xmla
{
    /// <summary>
    /// A transaction of an XMLA provider's connection.
    /// </summary>
    public interface IXmlaTransaction : IDbTransaction
    {
    }
}
