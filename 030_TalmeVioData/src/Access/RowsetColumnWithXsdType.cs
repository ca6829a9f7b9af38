using System;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Defines a column in a Rowset based on the XSD Type, 
    /// can have sub classes with XmlType as base type, otherwise 
    /// a column of Any base type will be classified as 'Text' DataType.
    /// </summary>
    public class RowsetColumnWithXsdType : RowsetColumn
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="index">Index of the column</param>
        /// <param name="field">Field Name of the column</param>
        /// <param name="caption">Caption of the column</param>
        /// <param name="xsdType">XSD Type of the column</param>
        /// <param name="isComplex">Whether the column is "complex"</param>
        public RowsetColumnWithXsdType(int index, string field, string caption, string xsdType, bool isComplex) 
            : base(index, field, caption, ReaderHelper.GetXsdDataType(xsdType))
        {
            // The DataType is worked out from xsdType in the base constructor call, so XsdType
            // only records the source string and changing it later would not reclassify the
            // column.
            XsdType = xsdType;
            IsComplex = isComplex;
        }

        /// <summary>
        /// Nullable and Size are carried into the copy.
        /// </summary>
        public override RowsetColumn Clone()
        {
            return new RowsetColumnWithXsdType(Index, FieldName, Caption, XsdType, IsComplex) { Nullable = Nullable, Size = Size };
        }
        /// <summary>
        /// The XSD Type of the column as provided by XMLA. Drives the classification of 
        /// this columns to a higher level datatype as well as full type compliance for writing back data.
        /// </summary>
        public string XsdType { get; private set; }
        /// <summary>
        /// Whether the column is Complex type. Complexity means not simply 1:1 mapping of the value to the XSD Type.
        /// </summary>
        /// <example>
        /// Complex types are things like decimal which is carried in a string, or Rowversion which is carried 
        /// in a string type or xsd:base64Binary. Complexity means that you have to do something beyond a simple conversion
        /// from string to .NET type in order to utilise the information.
        /// </example>
        public bool IsComplex { get; private set; }
    }
}
