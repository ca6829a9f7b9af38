using System;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Defines a column in a Rowset based on the XSD Type, 
    /// can have sub classes with XmlType as base type, otherwise 
    /// a column of Any base type will be classified as 'Text' DataType.
    /// </summary>
    public class RowsetColumnWithXsdDataTypeGuess : RowsetColumnWithXsdType
    {
        /// <summary>
        /// A separate flag is needed because a null GuessedDataType means both "no guess yet" and
        /// "guesses conflicted".
        /// </summary>
        bool _hasGuessed;
        /// <summary>
        /// The datatype guessed based on the values in the 'Data' method.
        /// </summary>
        public DataTypes? GuessedDataType { get; private set; }

        /// <summary>
        /// Called to make a guess at the datatype based on what is seen in the data.
        /// </summary>
        /// <param name="dt">Datatype utilised on row</param>
        public void GuessDataType(DataTypes dt)
        {
            // The first value seen sets the guess. Any later value of a different type clears it,
            // and once it is cleared it stays null. For example, Numeric then Numeric keeps
            // Numeric, but Numeric, Other, Numeric ends up as null.
            if (!_hasGuessed)
            {
                GuessedDataType = dt;
                _hasGuessed = true;
            }
            else
            {
                if (GuessedDataType != null && GuessedDataType.Value != dt)
                    GuessedDataType = null; // cannot guess anything now, previous guess invalid
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="index">Index of the column</param>
        /// <param name="field">Field Name of the column</param>
        /// <param name="caption">Caption of the column</param>
        /// <param name="xsdType">XSD Type of the column</param>
        /// <param name="isComplex">Whether the column is "complex"</param>
        public RowsetColumnWithXsdDataTypeGuess(int index, string field, string caption, string xsdType, bool isComplex) 
            : base(index, field, caption, xsdType, isComplex)
        {
        }

        /// <summary>
        /// The guess state is copied along with the column, so a clone keeps the types already
        /// seen, along with Nullable and Size.
        /// </summary>
        public override RowsetColumn Clone()
        {
            return new RowsetColumnWithXsdDataTypeGuess(Index, FieldName, Caption, XsdType, IsComplex)
            {
                GuessedDataType = GuessedDataType,
                _hasGuessed = _hasGuessed,
                Nullable = Nullable,
                Size = Size
            };
        }
    }
}
