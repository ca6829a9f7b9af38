/*
 * Plain property bag for a command parameter. Every property is an auto-property with no
 * validation, and ResetDbType sets DbType back to String.
 */
namespace TalmeVio.Data.CsvClient
{
    using System;
    using System.Data;
    using System.Data.Common;

    public class CsvParameter : DbParameter
    {
        public override DbType DbType { get; set; }

        public override ParameterDirection Direction { get; set; }

        public override Boolean IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override Int32 Size { get; set; }

        public override string SourceColumn { get; set; }

        public override Boolean SourceColumnNullMapping { get; set; }

        public override Object Value { get; set; }

        public override void ResetDbType() => DbType = DbType.String;
    }
}
