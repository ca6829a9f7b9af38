/*
 * Lets a provider report whether it supports a named rowset property.
 */
namespace TalmeVio.Data.AnalysisServices
{
    public interface IProviderSupport
    {
        bool SupportsRowsetProperty(string Property);
    }
}
