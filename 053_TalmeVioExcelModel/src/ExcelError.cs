using System.Runtime.InteropServices;

namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// Builds the boxed error values Excel shows in cells, such as #DIV/0! and #N/A, for returning
    /// from add-in code.
    /// </summary>
    public static class ExcelError
    {
        /// <summary>   Value 'Excel Error Code Constant'</summary>
        private const int _excelErrorCodeConstant = -2146828288;

        /// <summary>   Value indicates a division by zero error</summary>
        public const int xlErrDiv0 = 2007;

        /// <summary>   Value Not Available</summary>
        public const int xlErrNA = 2042;

        /// <summary>   Value name error</summary>
        public const int xlErrName = 2029;

        /// <summary>   Value Null Reference</summary>
        public const int xlErrNull = 2000;

        /// <summary>   Value Number</summary>
        public const int xlErrNum = 2036;

        /// <summary>   Value Reference</summary>
        public const int xlErrRef = 2023;

        /// <summary>   Value Value</summary>
        public const int xlErrValue = 2015;
        /// <summary>
        /// These are the raw cell values Excel reports for each error, equal to the xlErr code plus
        /// the HRESULT base further down. For example, 2007 + -2146828288 = -2146826281.
        /// </summary>
        public const int Div0CellValue = -2146826281;
        public const int NaCellValue = -2146826246;
        public const int NameCellValue = -2146826259;
        public const int NullCellValue = -2146826288;
        public const int NumCellValue = -2146826252;
        public const int RefCellValue = -2146826265;
        public const int ValueCellValue = -2146826273;

        /// <summary>
        /// A new wrapper is created on every property read, so callers never share an instance.
        /// </summary>
        private static object CreateError(int excelErrorCode) => new ErrorWrapper(excelErrorCode + _excelErrorCodeConstant);

        public static object DivByZero => CreateError(xlErrDiv0);
        public static object Na => CreateError(xlErrNA);
        public static object Name => CreateError(xlErrName);
        public static object Null => CreateError(xlErrNull);
        public static object Num => CreateError(xlErrNum);
        public static object Ref => CreateError(xlErrRef);
        public static object Value => CreateError(xlErrValue);
    }
}
