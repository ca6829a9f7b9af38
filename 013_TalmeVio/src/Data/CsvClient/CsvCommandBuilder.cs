/*
 * Supplies the command-builder type that CsvProviderFactory.CreateCommandBuilder returns. It
 * derives from DbCommandBuilder and overrides that class's abstract parameter-naming and
 * row-updating hooks.
 */
namespace TalmeVio.Data.CsvClient
{
    using System;
    using System.Data;
    using System.Data.Common;

    public class CsvCommandBuilder : DbCommandBuilder
    {
        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
        {
            throw new NotImplementedException();
        }

        protected override string GetParameterName(Int32 parameterOrdinal)
        {
            throw new NotImplementedException();
        }

        protected override string GetParameterName(string parameterName)
        {
            throw new NotImplementedException();
        }

        protected override string GetParameterPlaceholder(Int32 parameterOrdinal)
        {
            throw new NotImplementedException();
        }

        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
            throw new NotImplementedException();
        }
    }
}
