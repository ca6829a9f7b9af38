/*
 * Marks an output column built by merging pivoted columns; Clone returns the same subtype with the
 * same index, name, caption and type.
 */
using System.Diagnostics;
using TalmeVio.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.View.Tabular
{
    [DebuggerDisplay("{FieldName}")]
    public class RowsetConcatenatedColumn : RowsetColumn
    {
        public RowsetConcatenatedColumn(int index, string field, string caption, DataTypes dataType) : base(index, field, caption, dataType, 0)
        {
        }

        public override RowsetColumn Clone()
        {
            return new RowsetConcatenatedColumn(Index, FieldName, Caption, DataType);
        }
    }
}
