/*
 * Wraps an Excel interop query-table parameter behind the TalmeVio model's parameter type,
 * forwarding every property read or write straight to the wrapped COM object so nothing is cached
 * locally. Enum values cross between the two libraries through four private switch-based
 * converters, one per direction for the parameter kind and one per direction for the data type.
 * Each converter throws InvalidEnumArgumentException for a value it has no case for, so an
 * unmapped value fails loudly instead of becoming a default. Setting Value depends on the Type
 * getter: the current kind is read from Excel, converted to the model enum and converted back
 * before SetParam is called.
 */
using Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// Excel implementation of TalmeVio.Model.QueryTableParameter base class.
    /// </summary>
    public class QueryTableParameter: TalmeVio.Model.QueryTableParameter
    {
        /// <summary>
        /// Holds the wrapped Excel parameter; each property goes to it on every access, so reads
        /// always reflect Excel's current state.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Parameter _excelParameter;

        /// <summary>
        /// Stores the argument as given; a null parameter is not rejected here and only shows up on
        /// the first property access.
        /// </summary>
        public QueryTableParameter(Microsoft.Office.Interop.Excel.Parameter parameter)
        {
            _excelParameter = parameter;
        }

        public override string Name
        {
            get { return _excelParameter.Name; }
            set { _excelParameter.Name = value; }
        }

        public override TalmeVio.Model.QueryTableParameterType Type
        {
            // This class gives no setter for the kind; the Value setter reuses whatever kind Excel
            // currently reports.
            get { return ConvertExcelParameterTypeToTalmeVio(_excelParameter.Type); }
        }

        public override TalmeVio.Model.QueryTableParameterDataType DataType
        {
            // Converted on each read; an Excel data type outside the twenty-one mapped cases
            // throws rather than falling back to Unknown.
            get { return ConvertExcelParameterDataTypeToTalmeVio(_excelParameter.DataType); }
            // Converts the model value to Excel's enum before assigning, so an unmapped model
            // value throws before Excel is touched.
            set { _excelParameter.DataType = ConvertTalmeVioParameterDataTypeToExcel(value); }
        }

        public override object Value
        {
            // Returned as the raw object Excel holds, with no conversion to the model's types.
            get { return _excelParameter.Value; }
            set
            {
                // SetParam takes the kind and the value together, so the current kind is
                // round-tripped: an Excel xlRange parameter reads as Cell through Type, converts
                // back to xlRange here, and the new value is set without changing the parameter's
                // kind.
                _excelParameter.SetParam(ConvertTalmeVioParameterTypeToExcel(Type), value);
            }
        }

        public override bool RefreshOnChange
        {
            get { return _excelParameter.RefreshOnChange; }
            set { _excelParameter.RefreshOnChange = value; }
        }

        public override string PromptString
        {
            get { return _excelParameter.PromptString; }
        }

        public override string SourceRangeAddress
        {
            // Calls Address with its default arguments, which in Excel give an absolute A1-style
            // reference such as $B$2.
            get { return _excelParameter.SourceRange.Address(); }
        }

        /// <summary>
        /// Convert XlParameterType value to QueryTableParameterType.
        /// </summary>
        /// <param name="value">XlParameterType</param>
        /// <returns>QueryTableParameterType</returns>
        private static TalmeVio.Model.QueryTableParameterType ConvertExcelParameterTypeToTalmeVio(XlParameterType value)
        {
            // Only three Excel kinds are mapped; xlRange becomes the model's Cell, while the other
            // two keep matching names.
            switch (value)
            {
                case XlParameterType.xlConstant:
                    return TalmeVio.Model.QueryTableParameterType.Constant;
                case XlParameterType.xlPrompt:
                    return TalmeVio.Model.QueryTableParameterType.Prompt;
                case XlParameterType.xlRange:
                    return TalmeVio.Model.QueryTableParameterType.Cell;
                default:
                    // The exception carries the argument name, its numeric value and the enum
                    // type, so the message identifies exactly which value had no mapping.
                    throw new System.ComponentModel.InvalidEnumArgumentException(nameof(value), (int) value, typeof(XlParameterType));
            }
        }

        /// <summary>
        /// Convert QueryTableParameterType value to XlParameterType.
        /// </summary>
        /// <param name="value">QueryTableParameterType</param>
        /// <returns>XlParameterType</returns>
        private static XlParameterType ConvertTalmeVioParameterTypeToExcel(TalmeVio.Model.QueryTableParameterType value)
        {
            // Exact inverse of the previous converter, so converting any of the three kinds from
            // Excel and back returns the original value, which the Value setter relies on.
            switch (value)
            {
                case TalmeVio.Model.QueryTableParameterType.Cell:
                    return XlParameterType.xlRange;
                case TalmeVio.Model.QueryTableParameterType.Constant:
                    return XlParameterType.xlConstant;
                case TalmeVio.Model.QueryTableParameterType.Prompt:
                    return XlParameterType.xlPrompt;
                default:
                    // Reached for any model value outside the three named members, for example an
                    // integer cast into the enum.
                    throw new System.ComponentModel.InvalidEnumArgumentException(nameof(value), (int)value, typeof(TalmeVio.Model.QueryTableParameterType));
            }
        }

        /// <summary>
        /// Convert XlParameterDataType to QueryTableParameterDataType.
        /// </summary>
        /// <param name="value">XlParameterDataType</param>
        /// <returns>QueryTableParameterDataType</returns>
        private static TalmeVio.Model.QueryTableParameterDataType ConvertExcelParameterDataTypeToTalmeVio(XlParameterDataType value)
        {
            // Each Excel data type maps to the model member with the same suffix; this switch and
            // its reverse below must stay in step so that reading DataType and writing it back
            // leaves Excel unchanged.
            switch (value)
            {
                case XlParameterDataType.xlParamTypeWChar:
                    return TalmeVio.Model.QueryTableParameterDataType.WChar;
                case XlParameterDataType.xlParamTypeBit:
                    return TalmeVio.Model.QueryTableParameterDataType.Bit;
                case XlParameterDataType.xlParamTypeTinyInt:
                    return TalmeVio.Model.QueryTableParameterDataType.TinyInt;
                case XlParameterDataType.xlParamTypeBigInt:
                    return TalmeVio.Model.QueryTableParameterDataType.BigInt;
                case XlParameterDataType.xlParamTypeLongVarBinary:
                    return TalmeVio.Model.QueryTableParameterDataType.LongVarBinary;
                case XlParameterDataType.xlParamTypeVarBinary:
                    return TalmeVio.Model.QueryTableParameterDataType.VarBinary;
                case XlParameterDataType.xlParamTypeBinary:
                    return TalmeVio.Model.QueryTableParameterDataType.Binary;
                case XlParameterDataType.xlParamTypeLongVarChar:
                    return TalmeVio.Model.QueryTableParameterDataType.LongVarChar;
                case XlParameterDataType.xlParamTypeUnknown:
                    return TalmeVio.Model.QueryTableParameterDataType.Unknown;
                case XlParameterDataType.xlParamTypeChar:
                    return TalmeVio.Model.QueryTableParameterDataType.Char;
                case XlParameterDataType.xlParamTypeNumeric:
                    return TalmeVio.Model.QueryTableParameterDataType.Numeric;
                case XlParameterDataType.xlParamTypeDecimal:
                    return TalmeVio.Model.QueryTableParameterDataType.Decimal;
                case XlParameterDataType.xlParamTypeInteger:
                    return TalmeVio.Model.QueryTableParameterDataType.Integer;
                case XlParameterDataType.xlParamTypeSmallInt:
                    return TalmeVio.Model.QueryTableParameterDataType.SmallInt;
                case XlParameterDataType.xlParamTypeFloat:
                    return TalmeVio.Model.QueryTableParameterDataType.Float;
                case XlParameterDataType.xlParamTypeReal:
                    return TalmeVio.Model.QueryTableParameterDataType.Real;
                case XlParameterDataType.xlParamTypeDouble:
                    return TalmeVio.Model.QueryTableParameterDataType.Double;
                case XlParameterDataType.xlParamTypeDate:
                    return TalmeVio.Model.QueryTableParameterDataType.Date;
                case XlParameterDataType.xlParamTypeTime:
                    return TalmeVio.Model.QueryTableParameterDataType.Time;
                case XlParameterDataType.xlParamTypeTimestamp:
                    return TalmeVio.Model.QueryTableParameterDataType.Timestamp;
                case XlParameterDataType.xlParamTypeVarChar:
                    return TalmeVio.Model.QueryTableParameterDataType.VarChar;
                default:
                    // Reached when Excel reports a data type that has no case above.
                    throw new System.ComponentModel.InvalidEnumArgumentException(nameof(value), (int)value, typeof(XlParameterDataType));
            }
        }

        /// <summary>
        /// Convert QueryTableParameterDataType to XlParameterDataType.
        /// </summary>
        /// <param name="value">QueryTableParameterDataType</param>
        /// <returns>XlParameterDataType</returns>
        private static XlParameterDataType ConvertTalmeVioParameterDataTypeToExcel(TalmeVio.Model.QueryTableParameterDataType value)
        {
            // Mirror of the previous switch; a member added to either enum needs a case in both
            // converters, otherwise the default branch throws on the first read or write of that
            // value.
            switch (value)
            {
                case TalmeVio.Model.QueryTableParameterDataType.WChar:
                    return XlParameterDataType.xlParamTypeWChar;
                case TalmeVio.Model.QueryTableParameterDataType.Bit:
                    return XlParameterDataType.xlParamTypeBit;
                case TalmeVio.Model.QueryTableParameterDataType.TinyInt:
                    return XlParameterDataType.xlParamTypeTinyInt;
                case TalmeVio.Model.QueryTableParameterDataType.BigInt:
                    return XlParameterDataType.xlParamTypeBigInt;
                case TalmeVio.Model.QueryTableParameterDataType.LongVarBinary:
                    return XlParameterDataType.xlParamTypeLongVarBinary;
                case TalmeVio.Model.QueryTableParameterDataType.VarBinary:
                    return XlParameterDataType.xlParamTypeVarBinary;
                case TalmeVio.Model.QueryTableParameterDataType.Binary:
                    return XlParameterDataType.xlParamTypeBinary;
                case TalmeVio.Model.QueryTableParameterDataType.LongVarChar:
                    return XlParameterDataType.xlParamTypeLongVarChar;
                case TalmeVio.Model.QueryTableParameterDataType.Unknown:
                    return XlParameterDataType.xlParamTypeUnknown;
                case TalmeVio.Model.QueryTableParameterDataType.Char:
                    return XlParameterDataType.xlParamTypeChar;
                case TalmeVio.Model.QueryTableParameterDataType.Numeric:
                    return XlParameterDataType.xlParamTypeNumeric;
                case TalmeVio.Model.QueryTableParameterDataType.Decimal:
                    return XlParameterDataType.xlParamTypeDecimal;
                case TalmeVio.Model.QueryTableParameterDataType.Integer:
                    return XlParameterDataType.xlParamTypeInteger;
                case TalmeVio.Model.QueryTableParameterDataType.SmallInt:
                    return XlParameterDataType.xlParamTypeSmallInt;
                case TalmeVio.Model.QueryTableParameterDataType.Float:
                    return XlParameterDataType.xlParamTypeFloat;
                case TalmeVio.Model.QueryTableParameterDataType.Real:
                    return XlParameterDataType.xlParamTypeReal;
                case TalmeVio.Model.QueryTableParameterDataType.Double:
                    return XlParameterDataType.xlParamTypeDouble;
                case TalmeVio.Model.QueryTableParameterDataType.Date:
                    return XlParameterDataType.xlParamTypeDate;
                case TalmeVio.Model.QueryTableParameterDataType.Time:
                    return XlParameterDataType.xlParamTypeTime;
                case TalmeVio.Model.QueryTableParameterDataType.Timestamp:
                    return XlParameterDataType.xlParamTypeTimestamp;
                case TalmeVio.Model.QueryTableParameterDataType.VarChar:
                    return XlParameterDataType.xlParamTypeVarChar;
                default:
                    // Reached for any model data type without a case above, including integers
                    // cast into the enum.
                    throw new System.ComponentModel.InvalidEnumArgumentException(nameof(value), (int)value, typeof(TalmeVio.Model.QueryTableParameterDataType));
            }
        }
    }
}
