using System;
using TalmeVio.Data;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Represents the Schema for a column
    /// </summary>
    public class RowsetSchemaColumn 
        : RowsetColumn
    {
        /// <summary>
        /// Initiate
        /// </summary>
        /// <param name="index">Index</param>
        /// <param name="field">Field</param>
        /// <param name="caption">Caption</param>
        /// <param name="type">Type</param>
        public RowsetSchemaColumn(int index, string field, string caption, Type type)
            : this(index, field, caption, ReaderHelper.GetDataType(type), type)
        {
        }


        /// <summary>
        /// Initiate
        /// </summary>
        /// <param name="index">Index</param>
        /// <param name="field">Field</param>
        /// <param name="caption">Caption</param>
        /// <param name="dataType">DataType</param>
        public RowsetSchemaColumn(int index, string field, string caption, Data.DataTypes dataType)
            : this(index, field, caption, dataType, ConstTypes.GetType(dataType))
        {
        }

        /// <summary>
        /// Initiate
        /// </summary>
        /// <param name="index">Index</param>
        /// <param name="field">Field</param>
        /// <param name="caption">Caption</param>
        /// <param name="dataType">DataType</param>
        /// <param name="type">Type</param>
        public RowsetSchemaColumn(int index, string field, string caption, Data.DataTypes dataType, Type type)
            : base(index, field, caption, dataType)
        {
            Type = type;
        }

        public Type Type
        {
            get;
            private set;
        }

        public override RowsetColumn Clone()
        {
            // Rebuilds from the stored Type, so DataType is derived again from Type rather than
            // copied.
            return new RowsetSchemaColumn(this.Index, this.FieldName, this.Caption, this.Type);
        }
    }
}
