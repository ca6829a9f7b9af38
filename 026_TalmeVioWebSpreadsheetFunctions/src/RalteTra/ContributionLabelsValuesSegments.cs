/*
 * Formats each value of argument 0 as label text. Items that argument 5 marks as totals use the
 * format in argument 7, and the rest use the format in argument 8. The standard format is first
 * adjusted by UpdateFormat, which can blank zero values and move scaling commas ahead of the
 * decimals; the total format only has its plus signs removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Web.SpreadsheetFunctions;
using SSG = SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
    class ContributionLabelsValuesSegments : Function
    {
        public ContributionLabelsValuesSegments(string prefix) : base($"{prefix}ContributionLabelsValuesSegments", SSG.CustomFunctions.Volatility.NonVolatile, SSG.CustomFunctions.ValueType.Text) { }

        protected override void EvaluateImpl(SSG.CustomFunctions.IArguments arguments, SSG.CustomFunctions.IValue result)
        {
            arguments.GetArrayDimensions(0, out int rowsValues, out int colsValues);
            arguments.GetArrayDimensions(5, out int rowsIsTotal, out int colsIsTotal);

            bool dataInRowsValues = Function.DataInRows(ref rowsValues, ref colsValues);
            bool dataInRowsIsTotal = Function.DataInRows(ref rowsIsTotal, ref colsIsTotal);

            double[] values = new double[rowsValues];
            bool[] isTotal = new bool[rowsValues];
            // Reads up to the shorter of the two lists. Later rows keep the value 0 and are not
            // totals, so they use the standard format.
            for (int i = 0; i < rowsValues && i < rowsIsTotal; i++)
            {
                var v = Function.GetArrayValue(arguments, 5, i, 0, dataInRowsIsTotal);
                isTotal[i] = Function.IsTotal(v);

                double value = Function.GetArrayValueAsDouble(arguments, 0, i, 0, dataInRowsValues);
                values[i] = value;
            }

            string totalFormat = Function.GetStringValue(arguments[7]).Replace("+", "");
            string standardFormat = Function.GetStringValue(arguments[8]);

            standardFormat = UpdateFormat(standardFormat);

            object[,] outArray = new object[rowsValues, 1];
            for (int i = 0; i < rowsValues; i++)
            {
                string format = isTotal[i] ? totalFormat : standardFormat;
                // double.ToString applies .NET custom numeric formatting with the current culture,
                // so a format split into sections by semicolons picks its section by sign and
                // zero.
                outArray[i, 0] = values[i].ToString(format);
            }

            arguments.ClearError();
            result.SetArray(outArray);
        }



        /// <summary>
        /// Rewrites a semicolon-separated format one section at a time; displayZeroValueAsEmpty
        /// defaults to true, and the only call here relies on that default.
        /// </summary>
        private string UpdateFormat(string format, bool displayZeroValueAsEmpty = true)
        {
            string formatRes = string.Empty;

            //An empty last section shows zero values as empty text, in case displayZeroValueAsEmpty is TRUE.
            if (displayZeroValueAsEmpty)
            {
                // A four-section format whose fourth section is empty loses its final semicolon,
                // so "0;-0;;" becomes "0;-0;" and is completed by the next step.
                if (format != null && format.Count(c => c == ';') == 3 && format.EndsWith(";"))
                {
                    //Remove the last semicolon
                    format = format.Remove(format.Length - 1);
                }
                
                // An empty last section gets an empty quoted literal, so "0;-0;" becomes "0;-0;''"
                // and a zero value prints as empty text.
                if (format.EndsWith(";"))
                {
                    format = format + "''";
                }
            }


            // Only formats containing a decimal point are rewritten further; any others, including
            // "0;-0;''", are returned as they stand.
            if (format == null || !format.Contains("."))
            {
                //return unchanged
                return format;
            }

            string[] arrFormats = format.Split(';');

            foreach (string singeFormat in arrFormats)
            {
                string newSingeFormat;


                // Sections that LabelOffset.PercentageFormat accepts are copied unchanged.
                if (LabelOffset.PercentageFormat(singeFormat))
                {
                    //If the format is percentage, remains unchanged.
                    newSingeFormat = singeFormat;
                }
                else
                {
                    //If the format applies a scale compared to the {decimals} -> Change it
                    if (singeFormat.LastIndexOf(',') > singeFormat.LastIndexOf('.'))
                    {
                        // Reached when a comma follows the last period, as in "0.0,,". The section
                        // is rebuilt as its part before the period, then the scaling commas, then
                        // the decimals, and the symbol from LabelOffset.GetSymbol is appended
                        // unless ShouldPrependTheSymbol holds. The scale and decimal counts come
                        // from LabelOffset.
                        string decimalsFormatStr = "." + new string('0', LabelOffset.GetDecimalPlacesFromFormat(singeFormat));
                        string scale = new string(',', LabelOffset.GetScaleFromFormat(singeFormat));
                        string symbol = LabelOffset.GetSymbol(singeFormat);
                        newSingeFormat = LabelOffset.ShouldPrependTheSymbol(symbol)
                            ? singeFormat.Split('.')[0] + scale + decimalsFormatStr
                            : singeFormat.Split('.')[0] + scale + decimalsFormatStr + symbol;
                    }

                    else
                    {
                        newSingeFormat = singeFormat;
                    }
                }
                // The sections are joined back with ';', and the trailing separator is removed on
                // return.
                formatRes += newSingeFormat + ";";
            }
            return formatRes.Remove(formatRes.Length - 1);
        }

    }
}
