/*
 * Groups the integer codes as public constants so callers can compare a cell's error value with a
 * named field rather than a bare number.
 */
namespace TalmeVio.Excel.Model
{
    public static class ExcelErrorCodes
    {
        // Integer error codes equivalent to Excel error strings.

        public const int NA = -2146826246;
        public const int DIV0 = -2146826281;
        public const int VALUE = -2146826273;
        public const int REF = -2146826265;
        public const int NULL = -2146826288;
        public const int NAME = -2146826259;
        public const int NUM = -2146826252;

    }
}
