using System;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Definition of a column in a rowset
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{FieldName}")]
    public class RowsetColumn
    {
        /// <summary>
        /// This column's position in the rowset, 0 indexed.
        /// </summary>
        public int Index { get; private set; }
        /// <summary>
        /// The raw name of the column in the source, before rename.
        /// </summary>
        public string FieldName { get; private set; }
        /// <summary>
        /// The (usually updated) name given to the column.
        /// </summary>
        public string Caption { get; private set; }
        /// <summary>
        /// The data type classification for this column.
        /// </summary>
        public DataTypes DataType { get; private set; }
        /// <summary>
        /// Whether the column is marked as Nullable, can be null
        /// </summary>
        public bool Nullable { get; protected set; }
        /// <summary>
        /// Size of the column, number of digits, chars or bytes, may be ignored
        /// </summary>
        public int Size { get; protected set; }
        /// <summary>
        /// Constructor of a Rowset Column
        /// </summary>
        /// <param name="index">Column index (0-Based)</param>
        /// <param name="field">Field Name from DB</param>
        /// <param name="caption">Caption (typically renamed)</param>
        /// <param name="dataType">Enumerated Data type</param>
        public RowsetColumn(int index, string field, string caption, DataTypes dataType, int size = 0)
        {
            // Nullable is not a constructor argument, so a new column always starts as not
            // nullable until CloneWithNewNullable or CloneWithNew sets it.
            Index = index;
            FieldName = field;
            Caption = caption;
            DataType = dataType;
            Size = size;
        }
        /// <summary>
        /// Clone this class to a new instance, carrying all content.
        /// </summary>
        /// <remarks>
        /// Derived classes must override and provide a new instance 
        /// which overrides this method itself and provide the new instance.
        /// </remarks>
        /// <returns></returns>
        public virtual RowsetColumn Clone()
        {
            // Nullable is not a constructor argument, so it is copied separately.
            return new RowsetColumn(Index, FieldName, Caption, DataType, Size) { Nullable = Nullable };
        }
        /// <summary>
        /// Every CloneWithNew variant copies through the virtual Clone, so the derived type and its
        /// extra fields are kept as long as the subclass overrides Clone.
        /// </summary>
        public RowsetColumn CloneWithNewIndex(int newIndex)
        {
            var ret = Clone();
            ret.Index = newIndex;
            return ret;
        }
        public RowsetColumn CloneWithNewCaption(string newCaption)
        {
            var ret = Clone();
            ret.Caption = newCaption;
            return ret;
        }
        public RowsetColumn CloneWithNewDataType(DataTypes dt)
        {
            var ret = Clone();
            ret.DataType = dt;
            return ret;
        }
        public RowsetColumn CloneWithNewNullable(bool nullable)
        {
            var ret = Clone();
            ret.Nullable = nullable;
            return ret;
        }
        public RowsetColumn CloneWithNewIndexAndCaption(int newIndex, string newCaption)
        {
            var ret = Clone();
            ret.Index = newIndex;
            ret.Caption = newCaption;
            return ret;
        }
        public RowsetColumn CloneWithNewSize(int newSize)
        {
            var ret = Clone();
            ret.Size = newSize;
            return ret;
        }
        /// <summary>
        /// Only arguments that are not null are applied; everything else keeps the cloned value, so
        /// a field can never be reset to null through this method.
        /// </summary>
        public RowsetColumn CloneWithNew(int? newIndex = null, string newFieldName = null, string newCaption = null,
            DataTypes? newDataType = null, bool? newNullable = null, int? newSize = null)
        {
            var ret = Clone();
            if (newIndex != null)
                ret.Index = newIndex.Value;
            if (newFieldName != null)
                ret.FieldName = newFieldName;
            if (newCaption != null)
                ret.Caption = newCaption;
            if (newDataType != null)
                ret.DataType = newDataType.Value;
            if (newNullable != null)
                ret.Nullable = newNullable.Value;
            if (newSize != null)
                ret.Size = newSize.Value;
            return ret;
        }
    }
}
