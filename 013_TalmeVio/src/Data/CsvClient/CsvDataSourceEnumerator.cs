/*
 * Enumerator type that CsvProviderFactory returns, although the factory reports
 * CanCreateDataSourceEnumerator as false.
 */
namespace TalmeVio.Data.CsvClient
{
    using System;
    using System.Data;
    using System.Data.Common;

    public class CsvDataSourceEnumerator : DbDataSourceEnumerator
    {
        public override DataTable GetDataSources()
        {
            throw new NotImplementedException();
        }
    }
}
