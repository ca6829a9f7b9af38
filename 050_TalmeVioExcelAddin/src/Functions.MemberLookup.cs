/*
 * Excel worksheet function that turns member unique names from one hierarchy into captions through
 * the calling workbook's query engine. It reads the calling cell, sheet and formula first, because
 * the workbook lookup, the query and the optional highlighting all depend on them. Failures come
 * back to the cell as values rather than as thrown exceptions.
 */
using ExcelDna.Integration;
using System;
using System.Runtime.InteropServices;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;

namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {
        #region XL3Member

        // This is an Excel UDF that returns the caption for the specified member or members.
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return caption(s) of supplied member(s) - superseded by XL3Member")]
        public static object XL3MemberLookup(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")]
            int connection,
            [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")]
            string hierarchy,
            [ExcelArgument(Name = "Members", Description = "Comma delimitted list of member uniquenames")]
            object member,
            [Optional]
            [ExcelArgument(Name = "Format", Description = "Format to return member caption")]
            object format)
        {
            try
            {
                GetCallerInfo(out ExcelReference caller, out string bookName, out string sheetName, out string formula);

                if (GetWorkbook(bookName) is not Workbook book)
                {
                    // The caller's column and row are passed so the unknown-book case can be tied
                    // to the exact cell.
                    return HandleBookIsUnknown(bookName, sheetName, caller.ColumnFirst, caller.RowFirst);
                }

                // The connection is looked up by its numeric index, and a missing one puts the
                // literal text "#con!" in the cell.
                if (book.Connections[connection] == null) // if connection not found
                {
                    return "#con!";
                }

                // Actual inputs from the sheet.
                var members = GetOptionalStringParameter(member);
                var fmt = GetOptionalIntParameter(format);

                // An omitted format becomes 0, and found records whether the lookup matched, which
                // drives the highlighting below.
                var result = book.QueryEngine.GetMember(GetCaller(formula, sheetName, caller),
                    connection, hierarchy, members, fmt is null ? 0 : (int)fmt, 0, out bool found);

                // Highlight to indicate leaf or non leaf is enabled
                if (book.HighlightLeafMembers)
                {
                    // The range is the caller's own cell, so only that cell is queued for a
                    // leaf-or-non-leaf highlight or unhighlight.
                    var ws = (TalmeVio.Excel.Model.Worksheet)book.Worksheets[sheetName];
                    var range = book.GetRange(sheetName, caller.ColumnFirst, caller.RowFirst);
                    if (found)
                        ws.AddWritebackHighlightMemberCell(range);
                    else
                        ws.AddWritebackUnhighlightCell(range);
                }

                return result;
            }
            catch (MetadataException me)
            {
                // Metadata errors only produce a formula result, while other exceptions go to
                // OnFunctionException first, so this catch must stay before the general one.
                return FormulaExceptionThrown(me);
            }

            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        #endregion
    }
}
