/*
 * Implements two Excel worksheet functions that answer from the calling workbook's query engine.
 * Each one first works out the calling cell, book and sheet, and hands off to HandleBookIsUnknown
 * when no workbook is found. Each then returns the text "#con!" when the connection slot is empty,
 * and otherwise splits its hierarchy and member arguments into parallel arrays for the query.
 * After the first pass, the lookup also records the caller as a writeable cell and, if
 * highlighting is enabled, marks it highlighted or unhighlighted depending on leaf status.
 * Exceptions become formula results instead of propagating into Excel.
 */
using ExcelDna.Integration;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.View;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using Workbook = TalmeVio.Excel.Model.Workbook;

namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// All Excel functions that are callable in formulas must be public static and be within a public class.
    /// </summary>
    public static partial class Functions
    {
        /// <summary>
        /// Implementation method to execute all variants of the Lookup function.
        /// </summary>
        /// <param name="connection">The queryable index of the connection.</param>
        /// <param name="hiermems">The Hierarchy/Member pairs.</param>
        /// <returns>The result of the query for the parameters.</returns>
        private static object XL3LookupRW_Impl( int connection, params object[] hiermems )
        {
            try
            {
                // The caller's reference, book, sheet and formula are read first because every
                // later step depends on them.
                GetCallerInfo( out ExcelReference reference, out string bookname, out string sheet, out string formula );

                Workbook book = GetWorkbook( bookname );

                if ( book == null )
                {
                    return HandleBookIsUnknown( bookname, sheet, reference.ColumnFirst, reference.RowFirst );
                }

                // While in-cell chart insertions are running, the function returns null and runs
                // no query.
                if ( book.InCellChartFormulae.InsertionsExecuting )
                {
                    return null;
                }

                // This message is returned as plain cell text, not as an Excel error value.
                if ( !book.FormulaOptions.EnabledWriteback )
                {
                    return "Writeback is disabled for this workbook.";
                }

                // detect within #REF! trigger of rebuild connections
                if ( book.Connections[connection] == null )
                {
                    return "#con!";
                }

                // Splits the hierarchy/member pairs in hiermems into the hierarchies and members
                // arrays that LookupRW expects.
                GetSlicerTuple( out string[] hierarchies, out string[] members, hiermems );

                object result;

                try
                {
                    string text;

                    // LookupRW is evaluated as the first argument, so its out values value and
                    // text are already assigned when they are passed to GetLookupReturnValue along
                    // with the caller's position.
                    result = GetLookupReturnValue(
                        book.QueryEngine.LookupRW(GetCaller(formula, sheet, reference),connection,hierarchies, members, out double? value, out text),
                        value, 
                        text,
                        book,
                        sheet,
                        reference.ColumnFirst,
                        reference.RowFirst);
                }
                catch ( Data.Access.MetadataException mde )
                {
                    // A metadata error returns straight away, so it skips writeable-cell
                    // registration and highlighting, and OnFunctionException is not called.
                    return FormulaExceptionThrown( mde );
                }

                // Only need to keep going if this isn't the CVP. 
                if ( !book.QueryEngine.FirstPass )
                {
                    ( (Worksheet) book.Worksheets[sheet] ).AddWriteableCell( reference.ColumnFirst, reference.RowFirst );

                    // Both flags are assigned on either branch below, so they are always set
                    // before the highlight test.
                    bool isLeaf;
                    bool outsideConstraint;

                    if ( book.WritebackOptions.AtLevel != WritebackAtLevel.LowestOnly )
                    {
                        // Outside leaves-only mode the TryGetIsLeaf query is skipped and every writable
                        // cell counts as leaf data, so all of them get highlighted.
                        outsideConstraint = isLeaf = true;
                    }
                    else
                    {
                        // The return value of TryGetIsLeaf is kept as outsideConstraint. With
                        // LowestOnly set, a cell is highlighted only if this call returns true and
                        // also reports a leaf.
                        outsideConstraint = book.QueryEngine.TryGetIsLeaf( connection, GetCaller( formula, sheet, reference ), out isLeaf );
                    }

                    if ( book.WritebackOptions.HighlightData )
                    {
                        Model.Range cell = book.GetRange( sheet, reference.ColumnFirst, reference.RowFirst );

                        // For example, with LowestOnly set and a non-leaf member, isLeaf is false,
                        // so the cell is unhighlighted.
                        if ( outsideConstraint && isLeaf )
                        {
                            cell.Worksheet.AddWritebackHighlightDataCell( cell );
                        }
                        else
                        {
                            cell.Worksheet.AddWritebackUnhighlightCell( cell );
                        }
                    }
                }

                // On the first pass the query result is still returned, but the cell is not
                // registered or highlighted.
                return result;
            }
            catch ( Exception e )
            {
                // Output the current state at the error point to help us fix the issue!
                OnFunctionException( e );
                // Other exceptions are passed to OnFunctionException before being converted into a
                // formula result.
                return FormulaExceptionThrown( e );
            }
        }

        /// <summary>
        /// Returns the set expression produced by GetMemberSet. Unlike the lookup, it makes no
        /// FirstPass, writeback or highlighting checks.
        /// </summary>
        [ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", 
            Description = "Returns a set expression to be used in ranking or data series formula" ), Pure]
        public static object XL3MemberSet(
            [ExcelArgument( Name = "Connection", Description = "Connection to use" )] int connection,
            [ExcelArgument( Name = "Hierarchy", Description = "Hierarchy unique name" )] object hierarchy,
            [ExcelArgument( Name = "Member", Description = "Member uniquename" )] object member,
            [ExcelArgument( Name = "Function", Description = "Set function to use" )] object function,
            [Optional, ExcelArgument( Name = "Parameter (Optional)", Description = "Parameter to pass to Set fucntion" )] object parameter1 )
        {
            try
            {
                GetCallerInfo( out ExcelReference reference, out string bookname, out string sheet, out string formula );

                Workbook book = GetWorkbook( bookname );

                if ( book == null )
                {
                    return HandleBookIsUnknown( bookname, sheet, reference.ColumnFirst, reference.RowFirst );
                }

                // If the optional parameter is not supplied, an empty string is passed to the set
                // function.
                string param = GetOptionalStringParameter( parameter1, "" );

                string setFunction = GetStringParameter( function );
                
                // detect within #REF! trigger of rebuild connections
                TalmeVio.Data.Connection conn = book.Connections[GetIntParameter( connection )];

                // Unlike the lookup, the connection argument is first converted with
                // GetIntParameter before the slot is checked.
                if ( conn == null )
                {
                    return "#con!";
                }

                // Only one hierarchy/member pair is passed here, so the arrays describe a
                // single-member tuple.
                GetSlicerTuple( out string[] hierarchies, out string[] members, hierarchy, member );

                // The query receives the connection's Id rather than the index the user typed.
                return book.QueryEngine.GetMemberSet(
                    GetCaller( formula, sheet, reference ),
                    conn.Id,
                    hierarchies,
                    members,
                    setFunction,
                    param );
            }
            catch ( Data.Access.MetadataException mde )
            {
                // Metadata errors are converted without calling OnFunctionException.
                return FormulaExceptionThrown( mde );
            }
            catch ( Exception e )
            {
                OnFunctionException( e );
                return FormulaExceptionThrown( e );
            }
        }
    }
}
