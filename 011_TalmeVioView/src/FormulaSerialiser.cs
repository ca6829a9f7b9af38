using System;
using System.Linq;

using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

using RangeSelectionItem = TalmeVio.Model.RangeSelectionItem;

namespace TalmeVio.View
{
    public static class FormulaSerialiser
    {
        public static string GetValueForFormula(DataEngine de, Connection conn, SelectionItem sel, bool quoteString = true)
        {
            string result;

            // A range reference is returned as its address and is never quoted, so the formula
            // refers to the cells rather than to text.
            if (sel is RangeSelectionItem range)
            {
                return range.Address;
            }
            else if (sel is TabularAggregateMeasure aggregateMeasure)
            {
                // A tabular aggregate becomes its command text wrapped with the caption, which
                // GetFormulaSelectionItem can later detect through IsDaxColonMeasure.
                string expression = de.GetCommandText(conn, aggregateMeasure);
                result = de.CreateDaxColonMeasure(conn, sel.Caption, expression);
            }
            else if (sel is MdxStringSelectionItem mdxExpression)
            {
                result = mdxExpression.Mdx;
            }
            else
            {
                // A null selection gives an empty string, which is still quoted when quoteString
                // is true.
                result = sel != null ? sel.UniqueName : String.Empty;
            }

            if (quoteString)
            {
                result = SpreadsheetCommon.MakeStringForFormula(result);
            }

            return result;
        }
        /// <summary>
        /// Generates a <see cref="SelectionItem"/> suitable for a member from a string,
        /// that may contain, for example: a caption reference, a member reference (e.b. [Account].[A11300]),
        /// or an MDX expression.
        /// </summary>
        /// <param name="de"></param>
        /// <param name="conn"></param>
        /// <param name="sourceWorksheet"></param>
        /// <param name="hierarchy"></param>
        /// <param name="parsedArgument"></param>
        /// <param name="sniffedArgument"></param>
        /// <returns>A <see cref="SelectionItem"/>, or null if the string is empty.</returns>
        public static SelectionItem GetFormulaSelectionItem(DataEngine de, Connection conn, Worksheet sourceWorksheet, string hierarchy, string parsedArgument, string sniffedArgument)
        {
            // Both an empty argument and the literal "" mean no selection.
            if (string.IsNullOrEmpty(parsedArgument) || parsedArgument == "\"\"")
            {
                return null;
            }
            else if (parsedArgument.StartsWith("\""))
            {
                string text = SpreadsheetCommon.UnescapeString(parsedArgument);

                // If the text is a DAX calc measure.
                if (de.IsDaxColonMeasure(conn, text, out string caption, out _))
                {
                    return new MdxStringSelectionItem(text) { Caption = caption };
                }

                // If the text is an MDX expression (i.e. has no caption)
                if (de.IsMdxColonMember(conn, text, out _, out caption))
                {
                    return new MdxStringSelectionItem(text) { Caption = caption };
                }

                // No caption, so sniff.
                sniffedArgument = sniffedArgument ?? sourceWorksheet.EvaluateValue(parsedArgument) as string;

                return de.InitMember(conn, de.GetMemberUniqueNameFromCaptionOrKey(conn, hierarchy, sniffedArgument));
            }
            else
            {
                // Any unquoted argument is taken as a cell reference to evaluate.
                return new RangeSelectionItem(sourceWorksheet.EvaluateRangeAndDollaring(parsedArgument));
            }
        }

        public static IVariable<string> GetFormulaStringVariable(Worksheet sourceWorksheet, string parsedArgument, string sniffedArgument)
        {
            // An empty argument gives an empty string variable rather than null, unlike
            // GetFormulaSelectionItem.
            if (string.IsNullOrEmpty(parsedArgument) || parsedArgument == "\"\"")
            {
                return new StringVariable("");
            }
            else if (parsedArgument.StartsWith("\""))
            {
                sniffedArgument = sniffedArgument ?? sourceWorksheet.EvaluateValue(parsedArgument) as string;

                return new StringVariable(sniffedArgument);
            }
            else
            {
                return new StringRangeVariable(sourceWorksheet.EvaluateRangeAndDollaring(parsedArgument));
            }
        }
    }
}
