/*
 * Defines XMLA provider kinds and a contract that returns a provider factory for a chosen kind.
 */
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.XmlaDataAccessors;

namespace TalmeVio.Data
{
    /// <summary>
    /// Values are implicit (AdomdNuGet is 0, Adomd15 is 7), so reordering members changes them.
    /// </summary>
    public enum XmlaFactoryTypes
    {
        AdomdNuGet,
        Adomd10, 
        Adomd11,
        Adomd13,
        AdomdPowerBI,
        AdomdExcel,
        TalmeVio,
        Adomd15,
    }

    public interface IXmlaProviderFactoryFactory
    {
        IXmlaProviderFactory GetFactory(XmlaFactoryTypes type);
    }
}
