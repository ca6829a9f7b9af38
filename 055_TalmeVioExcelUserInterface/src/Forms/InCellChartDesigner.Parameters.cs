namespace TalmeVio.Excel.UserInterface.Forms
{
    public partial class InCellChartDesigner
    {
        /// <summary>
        /// The parameter at the index as it is written in the formula; null past the end of the
        /// list.
        /// </summary>
        private string GetOriginalParam(int index)
        {
            return _originalParams != null && index < _originalParams.Count ? _originalParams[index] : null;
        }

        /// <summary>
        /// The parameter as text: a quoted string literal loses its quotes, and doubled quotes
        /// inside it become single ones. Anything else is returned as written.
        /// </summary>
        private string GetOriginalParamString(int index)
        {
            string param = GetOriginalParam(index);
            if (param != null && param.Length >= 2 && param[0] == '"' && param[param.Length - 1] == '"')
            {
                return param.Substring(1, param.Length - 2).Replace("\"\"", "\"");
            }
            return param;
        }

        /// <summary>
        /// The parameter written for a disabled option (no colour, no reference line): -1, which
        /// IsDisabledOrEmptyParameter reads back as disabled.
        /// </summary>
        private string GetDisabledParameter()
        {
            return FormatForFormula(-1);
        }

        /// <summary>
        /// A number as it is written in the formula, independent of the user's culture.
        /// </summary>
        private string FormatForFormula(int value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
