// Stand-in for the Excel object model: the international settings the add-in reads, as an English Excel gives its date
// and time codes, with the separators of the current culture.
using System;
using System.Globalization;

namespace Microsoft.Office.Interop.Excel
{
    public partial class ApplicationClass
    {
        public dynamic get_International(params object[] args)
        {
            var culture = CultureInfo.CurrentCulture;
            switch ((XlApplicationInternational)Convert.ToInt32(args[0]))
            {
                case XlApplicationInternational.xlYearCode: return "y";
                case XlApplicationInternational.xlMonthCode: return "m";
                case XlApplicationInternational.xlDayCode: return "d";
                case XlApplicationInternational.xlHourCode: return "h";
                case XlApplicationInternational.xlMinuteCode: return "m";
                case XlApplicationInternational.xlSecondCode: return "s";
                case XlApplicationInternational.xlDecimalSeparator: return culture.NumberFormat.NumberDecimalSeparator;
                case XlApplicationInternational.xlThousandsSeparator: return culture.NumberFormat.NumberGroupSeparator;
                case XlApplicationInternational.xlListSeparator: return culture.TextInfo.ListSeparator;
                default: return null;
            }
        }
    }
}
