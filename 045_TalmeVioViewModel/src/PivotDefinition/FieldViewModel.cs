/*
 * Presents one schema column as a draggable pivot-definition item, reading its caption, name,
 * index and types straight from the wrapped column. Whether it allows calculations follows from
 * the column's data type, while the fake-measure flag is stored separately. Replacing the column
 * refreshes bindings for all properties at once.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.ViewModel.PivotDefinition
{
    public class FieldViewModel: PivotDefViewModelBase
    {
        public FieldViewModel()
        :base()
        {
        }

        public FieldViewModel(ApplicationContext ctx, RowsetSchemaColumn column)
        :base(ctx)
        {
            Column = column;
        }

        /// <summary>
        /// Fields can always be dragged, whatever item is passed in.
        /// </summary>
        protected override bool CanDrag(PivotDefViewModelBase c)
        {
            return true;
        }

        RowsetSchemaColumn? _column;
        /// <summary>
        /// A null property name to OnPropertyChanged signals that every property changed, because
        /// the getters below derive from the column.
        /// </summary>
        public RowsetSchemaColumn? Column { get { return _column; }  set { if (Column != value) { _column = value; OnPropertyChanged(null); } } }

        public override string? Caption
        {
            get
            {
                return Column.Caption;
            }
        }

        public string? FieldName
        {
            get
            {
                return Column.FieldName;
            }
        }

        public int Index
        {
            get
            {
                return Column.Index;
            }
        }

        public Type Type
        {
            get
            {
                return Column.Type;
            }
        }

        public DataTypes DataType
        {
            get
            {
                return Column.DataType;
            }
        }

        /// <summary>
        /// Only numeric columns allow calculations, so any other data type gives false.
        /// </summary>
        public bool AllowsCalculations
        {
            get
            {
                return DataType == DataTypes.Numeric;
            }
        }

        public bool IsFakeMeasureField { get; set; }
    }
}
