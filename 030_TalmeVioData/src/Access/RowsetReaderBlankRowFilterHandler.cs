namespace TalmeVio.Data.Access
{
    /// <summary>
    /// A Rowset Reader which will remove any row with no values, including optionally 
    /// where the only value on a row is actually an empty string.
    /// </summary>
    /// <remarks>
    /// Handler chain can be built like: <br/>
    /// RowsetReader-&gt;'BlankRowFilter'-&gt;.
    /// </remarks>
	public class RowsetReaderBlankRowFilterHandler : RowsetReaderFilterHandler
    {
        /// <summary>
        /// Filters rows which have an empty string for a value.
        /// </summary>
        /// <remarks>Default value is FALSE for this filter since filtering rows 
        /// with empty strings is expensive, setting to true will enable that filtering at a 
        /// performance penalty on all rows.</remarks>
        public bool TreatEmptyStringAsNull { get; set; }

        public RowsetReaderBlankRowFilterHandler(RowsetReaderHandler handler) : base(handler)
        {
            TreatEmptyStringAsNull = false;
        }

        /// <summary>
        /// A row passes once any column holds a value. With TreatEmptyStringAsNull set, an empty
        /// string in an Other column does not count. A row where every value is null is dropped.
        /// </summary>
        protected override bool CheckData()
        {
            bool hasValues = false;
            for (int i = 0; i < _rowValues.Length; i++)
            {
                if (_rowValues[i] != null)
                {
                    // some setups will return cells with a nullable TValue and ""
                    // treat like this.
                    if (TreatEmptyStringAsNull &&
                            _columns[i].DataType == DataTypes.Other &&
                            ((string)_rowValues[i]) == "")
                    {
                        continue;
                    }
                    hasValues = true;
                    break;
                }
            }
            return hasValues;
        }
    }
}
