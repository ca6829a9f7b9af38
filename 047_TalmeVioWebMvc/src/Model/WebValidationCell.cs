/*
 * Turns a cell's list-type data validation into the values for a dropdown. Formula1, without a
 * leading '=', is tried first as a range on the cell's sheet, then as a list split on the book's
 * function-runtime list separator, then as a list split on commas; anything else counts as no
 * list. Each success passes the values through CheckCurrentValue before returning true.
 */
using TalmeVio.Model;
using SpreadsheetGear;
using System.Collections.Generic;
using System.Linq;
using System;

namespace TalmeVio.Web.Mvc.Model
{
	public static class WebValidationCell
	{
        /// <summary>
        /// Determines whether the cell has validation 
        /// of type list.
        /// If so, the ValidValues are passed out.
        /// </summary>
        public static bool HasValidation(IRange cell, WebBook book, out string[] ValidValues)
        {
            if (cell.HasValidation && cell.Validation.Type == SpreadsheetGear.ValidationType.List)
            {
                string strList = cell.Validation.Formula1;
                if (string.IsNullOrEmpty(strList))
                {
                    ValidValues = null;
                    return false;
                }

                if (strList[0] == '=')
                    strList = strList.Substring(1);

                // Are these ranges?
                IRange ValidRange = cell.Worksheet.EvaluateRange(strList);
                if (ValidRange != null)
                {
                    ValidValues = RangeToStringArray(ValidRange);
                    CheckCurrentValue(cell, ref ValidValues);

                    return true;
                }

                // Or is it a list with the list separator?
                if (strList.IndexOf(book.FuncRuntime.ListSeparator) > -1)
                {
                    ValidValues = SplitList(strList, book.FuncRuntime.ListSeparator);
                    CheckCurrentValue(cell, ref ValidValues);

                    return true;
                }

                // Or is it a list with just a comma?
                if (strList.IndexOf(',') > -1)
                {
                    ValidValues = SplitList(strList, ',');
                    CheckCurrentValue(cell, ref ValidValues);

                    return true;
                }

            }

            ValidValues = null;
            return false;
        }

        private static string[] SplitList(string rngDef, char sep)
        {
            // Only leading whitespace is removed: "a , b" gives "a " and "b".
            string[] res = rngDef.Split(sep);
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = res[i].TrimStart();
            }

            return res;
        }

        private static void CheckCurrentValue(IRange cell, ref string[] ValidValues)
        {
            // With the error alert off, the cell may hold a value outside the list, so its text is
            // appended as the last choice; with the alert on, the list is returned unchanged.
            if (!cell.Validation.ShowError && !ValidValues.Contains(cell.Text))
            {
                // Current value is not in valid list. Add it
                string[] Vals = ValidValues;

                ValidValues = new string[Vals.Length + 1];
                Vals.CopyTo(ValidValues, 0);
                ValidValues[ValidValues.Length - 1] = cell.Text;
            }
        }

        private static string[] RangeToStringArray(IRange ValidRange)
        {
            // Sized by CellCount and filled in the range's enumeration order.
            string[] ValidValues = new string[ValidRange.CellCount];

            int i = 0;
            foreach (IRange r in ValidRange)
            {
                ValidValues[i] = r.Text;
                i++;
            }

            return ValidValues;
        }
    }
}
