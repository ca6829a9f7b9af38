/*
 * Describes a column of pivoted output. Besides position, name, caption and type, it carries the
 * pivot value that produced the column and the source measure column whose values the column
 * holds.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace TalmeVio.Data.Access
{
    [DebuggerDisplay("{FieldName}")]
    public class RowsetPivotedColumn :
        RowsetColumn
    {
        public object PivotedValue { get; private set; }

        public RowsetColumn PivotedColumn { get; private set; }

        public RowsetPivotedColumn(object pivotedValue, RowsetColumn pivotedColumn, 
            int index, string field, string caption, DataTypes dataType)
            : base(index, field, caption, dataType)
        {
            PivotedValue = pivotedValue;
            PivotedColumn = pivotedColumn;
        }

        public override RowsetColumn Clone()
        {
            // The copy shares the same PivotedValue and PivotedColumn references; only the column
            // object itself is new.
            return new RowsetPivotedColumn(PivotedValue, PivotedColumn, Index, FieldName, Caption, DataType);
        }
    }
}
