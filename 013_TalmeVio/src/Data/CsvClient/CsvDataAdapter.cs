/*
 * Empty DbDataAdapter subclass that CsvProviderFactory.CreateDataAdapter returns.
 */
namespace TalmeVio.Data.CsvClient
{
    using System.Data.Common;

    public class CsvDataAdapter : DbDataAdapter
    {
    }
}
