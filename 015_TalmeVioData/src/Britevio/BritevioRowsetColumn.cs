using System;
using TalmeVio.Data.Access;
using TalmeVio.Extensions;

namespace TalmeVio.Data.Britevio
{
    /// <summary>
    /// Represents the details of a column in a Britevio Query
    /// </summary>
    /// <remarks>
    /// Augments base RowsetColumn with britevio data type, and prevents base classes operators
    /// being used, which may alter the column definition
    /// </remarks>
    class BritevioRowsetColumn : RowsetColumn
    {
        /// <summary>
        /// Britevio DataType
        /// </summary>
        public string BritevioDataType { get; set; }

        /// <summary>
        /// Create the object
        /// </summary>
        /// <param name="index"></param>
        /// <param name="field"></param>
        /// <param name="caption"></param>
        /// <param name="dataType"></param>
        /// <param name="britevioDatatType"></param>
        public BritevioRowsetColumn(int index, string field, string caption, DataTypes dataType, string britevioDatatType) : base(index, field, caption, dataType, 0)
        {
            // Passes 0 as the last base argument, so every column of this kind starts with that
            // base value.
            BritevioDataType = britevioDatatType;
        }

        /// <summary>
        /// Clone builds a new BritevioRowsetColumn rather than the base type, so the platform data
        /// type survives copying; without this override a cloned column would lose BritevioDataType.
        /// </summary>
        public override RowsetColumn Clone()
        {
            return new BritevioRowsetColumn(Index, FieldName, Caption, DataType, BritevioDataType);
        }
    }
}
