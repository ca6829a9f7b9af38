/*
 * Writes a ranking table into a worksheet starting at a destination cell. The table has an
 * optional title row, an optional headings row, a body of rowCount rows and an optional totals
 * row, across three fixed columns (rank, member, value) plus optional percentage and cumulative
 * percentage columns. Serialise first checks the computed size against the sheet limits. It then
 * calls the section writers in order, passing one currentCell by ref so each writer leaves it
 * where the next section starts. Body cells are worksheet formulas built from the slice, and
 * percentages divide the value column by _totalString, which is either a cell address or a
 * generated XL3Lookup formula.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;

using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View
{
    public class RankingSerialiser
    {
        private DataEngine _dataEngine;
        private Connection _connection;
        private Range _destinationCell;
        private bool _includeTitle;
        private bool _includeHeadings;
        private bool _includeTotals;
        private bool _includePercentages;
        private bool _includeCumulativePercentages;
        private TopBottom _topBottom;
        private int _rowCount;
        private bool _excludeNulls;
        private bool _excludeZeros;
        private string _hierarchyUniqueName;
        private string _levelUniqueName;
        /// <summary>
        /// Maps hierarchy variables to selected member variables. GetRankingFormulaConstantPart
        /// splits it into the measure, the ranking hierarchy's member set and plain key/value
        /// argument pairs, and GenerateLookup writes every pair into the total lookup.
        /// </summary>
        private Dictionary<IVariable<string>, IVariable<string>> _slice;
        /// <summary>
        /// Formula text used as the divisor in the percentage and cumulative percentage columns:
        /// either the address of a source cell or an XL3Lookup(...) call built by GenerateLookup.
        /// </summary>
        private string _totalString;
        private MemberSelection _memberSelection;

        /// <summary>
        /// All public constructors end here. Only dataEngine, connection and slice are checked for
        /// null. rowCount must be at least 1 so that the body range and GetHeight always cover at
        /// least one data row.
        /// </summary>
        private RankingSerialiser(DataEngine dataEngine,
            Connection connection,
            Range destinationCell,
            bool includeTitle,
            bool includeHeadings,
            bool includeTotals,
            bool includePercentages,
            bool includeCumulativePercentages,
            TopBottom topBottom,
            int rowCount,
            bool excludeNulls,
            bool excludeZeros,
            string hierarchyUniqueName,
            string levelUniqueName,
            MemberSelection memberSelection,
            Dictionary<IVariable<string>, IVariable<string>> slice,
            string totalString
            )
        {
            if (dataEngine is null || connection is null || slice is null)
            {
                throw new ArgumentNullException();
            }
            if (rowCount < 1) throw new ArgumentOutOfRangeException("rowCount");

            _dataEngine = dataEngine;
            _connection = connection;
            _destinationCell = destinationCell;
            _includeTitle = includeTitle;
            _includeHeadings = includeHeadings;
            _includeTotals = includeTotals;
            _includePercentages = includePercentages;
            _includeCumulativePercentages = includeCumulativePercentages;
            _topBottom = topBottom;
            _rowCount = rowCount;
            _excludeNulls = excludeNulls;
            _excludeZeros = excludeZeros;
            _hierarchyUniqueName = hierarchyUniqueName;
            _levelUniqueName = levelUniqueName;
            _slice = slice;
            _totalString = totalString;
            _memberSelection = memberSelection;
        }

        /// <summary>
        /// The total comes from an existing cell. Its address, as returned by GetAddress(true,
        /// true, true), is stored as _totalString and spliced into the percentage formulas.
        /// sourceLookupCell is used while the arguments are built, before the private constructor's
        /// checks run.
        /// </summary>
        public RankingSerialiser(DataEngine dataEngine,
            Connection connection,
            Range destinationCell,
            bool includeTitle,
            bool includeHeadings,
            bool includeTotals,
            bool includePercentages,
            bool includeCumulativePercentages,
            TopBottom topBottom,
            int rowCount,
            bool excludeNulls,
            bool excludeZeros,
            string hierarchyUniqueName,
            string levelUniqueName,
            MemberSelection memberSelection,
            Dictionary<IVariable<string>, IVariable<string>> slice,
            Range sourceLookupCell
        ) : this(dataEngine, connection, destinationCell, includeTitle, includeHeadings, includeTotals, includePercentages, includeCumulativePercentages, topBottom, rowCount, excludeNulls, excludeZeros, hierarchyUniqueName, levelUniqueName, memberSelection, slice, sourceLookupCell.GetAddress(true, true, true))
        {
        }

        /// <summary>
        /// The total is computed by an XL3Lookup formula over the same connection and slice.
        /// GenerateLookup runs while the arguments are built, so it sees the slice before the
        /// private constructor validates it.
        /// </summary>
        public RankingSerialiser(DataEngine dataEngine,
            Connection connection,
            Range destinationCell,
            bool includeTitle,
            bool includeHeadings,
            bool includeTotals,
            bool includePercentages,
            bool includeCumulativePercentages,
            TopBottom topBottom,
            int rowCount,
            bool excludeNulls,
            bool excludeZeros,
            string hierarchyUniqueName,
            string levelUniqueName,
            MemberSelection memberSelection,
            Dictionary<IVariable<string>, IVariable<string>> slice
        ) : this(dataEngine, connection, destinationCell, includeTitle, includeHeadings, includeTotals, includePercentages, includeCumulativePercentages, topBottom, rowCount, excludeNulls, excludeZeros, hierarchyUniqueName, levelUniqueName, memberSelection, slice, GenerateLookup(connection, slice))
        {
        }

        /// <summary>
        /// Produces XL3Lookup(id,k1,v1,k2,v2,...), taking each pair in the dictionary's enumeration
        /// order. For connection id 7 and two slice entries the result is
        /// XL3Lookup(7,&lt;k1&gt;,&lt;v1&gt;,&lt;k2&gt;,&lt;v2&gt;). An empty slice gives
        /// XL3Lookup(7).
        /// </summary>
        private static string GenerateLookup(Connection connection, Dictionary<IVariable<string>, IVariable<string>> slice)
        {
            StringBuilder lookupDefinition = new StringBuilder(slice.Count * 50);  //estimated sizing to avoid expansion
            lookupDefinition.Append("XL3Lookup(");
            lookupDefinition.Append(connection.Id);
            foreach (KeyValuePair<IVariable<string>, IVariable<string>> sliceElement in slice)
            {
                lookupDefinition.Append(",");
                lookupDefinition.Append(sliceElement.Key.GenerateArgumentForFormula());
                lookupDefinition.Append(",");
                lookupDefinition.Append(sliceElement.Value.GenerateArgumentForFormula());
            }
            lookupDefinition.Append(")");
            return lookupDefinition.ToString();
        }

        
        /// <summary>
        /// Width is the column count and height is the row count the table will occupy.
        /// SerialiseWouldOverflow uses the same two helpers, so these figures and the writers must
        /// agree.
        /// </summary>
        public Size GetSize()
        {
            return new Size(GetWidth(), GetHeight());
        }

        /// <summary>
        /// Example: with title, headings, rowCount 10 and totals all on, the height is 1 + 1 + 10 +
        /// 1 = 13 rows.
        /// </summary>
        private int GetHeight()
        {
            return
                (_includeTitle ? 1 : 0) +
                (_includeHeadings ? 1 : 0) +
                _rowCount +
                (_includeTotals ? 1 : 0)
                ;
        }

        /// <summary>
        /// Example: with both percentage columns on, the width is 3 + 1 + 1 = 5 columns. With
        /// neither, it stays at the fixed three.
        /// </summary>
        private int GetWidth()
        {
            return
                3 +  //Rank number - member - value
                (_includePercentages ? 1 : 0) +
                (_includeCumulativePercentages ? 1 : 0);
        }
     
        /// <summary>
        /// Compares the last row and column the table would touch with the sheet limits. For
        /// example, a destination at row 5 with height 13 ends on row 17, and the table overflows
        /// only if 17 exceeds MaxRows.
        /// </summary>
        public bool SerialiseWouldOverflow {
            get
            {
                return (_destinationCell.Row + GetHeight() - 1 > _destinationCell.Worksheet.MaxRows) ||
                       (_destinationCell.Column + GetWidth() - 1 > _destinationCell.Worksheet.MaxColumns);
            }
        }

        //Serialise can fail if the ranking's height or width causes overflow, in which case we return false
        public bool Serialise()
        {
            // The size check happens before any cell is written. Later TryOffset failures can
            // still return false after part of the table has already been written.
            if (SerialiseWouldOverflow)
            {
                return false;
            }

            //Make a copy of the top left cell in our destination range since we will mutate the one we track later
            Range currentCell = _destinationCell;

            //Ensure that in the following steps we have access to the required grid formats, as these are loaded after the model
            _destinationCell.Worksheet.Workbook.UpdateFormats();
            // This format set is applied only to the title and headings here. Body and totals
            // writers read GridFormats from the workbook themselves.
            GridFormats gridFormat = _destinationCell.Worksheet.Workbook.GridFormats;

            //Track the range we wrote to for later formatting
            Range usedRange;

            // Each section writer returns the range it filled, and formatting is applied
            // afterwards. A false return from any writer stops Serialise at once.
            if (_includeTitle)
            {
                if (!WriteTitle(ref currentCell, out usedRange))
                {
                    return false;
                }

                //Format the title to fill
                CellFormat.Apply(gridFormat.GetCellFormat(GridFormatType.GridTitle), usedRange);
            }

            if (_includeHeadings)
            {
                if (!WriteHeadings(ref currentCell, out usedRange))
                {
                    return false;
                }

                //Format the headings to cell
                CellFormat.Apply(gridFormat.GetCellFormat(GridFormatType.Data), usedRange);
            }

            // The body range is kept in its own variable because WriteTotals intersects it with
            // each column to build the SUM and MAX ranges.
            if (!WriteBody(ref currentCell, out var bodyRange))
            {
                return false;
            }

            // The totals' usedRange gets no format here. Only the formula cells are formatted,
            // inside their writers, so the "Total" and "Top N" label cells keep whatever format
            // they had.
            if (_includeTotals)
            {
                if (!WriteTotals(ref currentCell, bodyRange, out usedRange))
                {
                    return false;
                }
            }

            return true;
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WriteTitle(ref Range currentCell, out Range usedRange)
        {
            // The caption is the hierarchy's HIERARCHY_CAPTION property read from the data engine.
            // The leading apostrophe makes the sheet treat the text literally.
            currentCell.Value = (object)("'Ranking for " + _dataEngine.GetHierProp(_connection, _hierarchyUniqueName, "HIERARCHY_CAPTION"));  //escape any formulae
            usedRange = currentCell;  //only used 1 cell!

            // Moves currentCell down one row for the next section. If the offset cannot be made,
            // false is returned and Serialise stops.
            return currentCell.TryOffset(1, Directions.Vertical, out currentCell);
        }

        /// <summary>
        /// Writes the headings left to right with a separate rowCell, so currentCell stays on the
        /// row's first cell until the final step moves it down.
        /// </summary>
        private bool WriteHeadings(ref Range currentCell, out Range usedRange)
        {
            Range rowCell = currentCell;
            usedRange = null;

            if (!WriteRankingNumberHeading(ref rowCell))
            {
                return false;
            }

            if (!WriteRankingMemberHeading(ref rowCell))
            {
                return false;
            }

            if (!WriteRankingValueHeading(ref rowCell))
            {
                return false;
            }

            if (_includePercentages && !WritePercentagesHeading(ref rowCell))
            {
                return false;
            }

            if (_includeCumulativePercentages && !WriteCumulativePercentagesHeading(ref rowCell))
            {
                return false;
            }

            // Spans from the first heading to the column where rowCell stopped. This works because
            // the last heading written never advances rowCell past itself.
            usedRange = currentCell.Worksheet.RangeFromRectangle(currentCell.Row, currentCell.Column, currentCell.Row, rowCell.Column);

            return currentCell.TryOffset(1, Directions.Vertical, out currentCell);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WriteRankingNumberHeading(ref Range rowCell)
        {
            rowCell.Value = (object)"'Rank";  //escape any formulae
            return rowCell.TryOffset(1, Directions.Horizontal, out rowCell);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WriteRankingMemberHeading(ref Range rowCell)
        {
            rowCell.Value = (object)"'Member";  //escape any formulae
            return rowCell.TryOffset(1, Directions.Horizontal, out rowCell);
        }

        private bool WriteRankingValueHeading(ref Range rowCell)
        {
            rowCell.Value = (object)"'Value";  //escape any formulae
            // Advances only when another column follows. The final heading therefore never tries
            // to move beyond its own cell, which matters when the table ends on the sheet's last
            // column.
            return (!_includePercentages && !_includeCumulativePercentages) || rowCell.TryOffset(1, Directions.Horizontal, out rowCell);
        }

        private bool WritePercentagesHeading(ref Range rowCell)
        {
            rowCell.Value = (object)"'Percentage";  //escape any formulae
            // Moves right only if the cumulative heading still has to be written.
            return !_includeCumulativePercentages || rowCell.TryOffset(1, Directions.Horizontal, out rowCell);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WriteCumulativePercentagesHeading(ref Range rowCell)
        {
            rowCell.Value = (object)"'Cuml Percentage";  //escape any formulae
            return true;  //Always last
        }

        /// <summary>
        /// columnCell is a range one column wide and rowCount rows tall. Each column writer fills
        /// all of it at once and then shifts it one column right for the next writer.
        /// </summary>
        private bool WriteBody(ref Range currentCell, out Range usedRange)
        {
            // The first body cell's address, in the form GetAddress(false, true) gives, becomes
            // the second argument of both rank lookup formulas.
            string rankingFormulaConstantPart = GetRankingFormulaConstantPart(currentCell.GetAddress(false, true));

            usedRange = null;
            // Example: if the body starts at row 3 with rowCount 10, the column range covers rows
            // 3 to 12 of the start column.
            Range columnCell = currentCell.Worksheet.RangeFromRectangle(currentCell.Row, currentCell.Column, currentCell.Row + _rowCount - 1, currentCell.Column);

            if (!WriteRankingNumberColumn(ref columnCell))
            {
                return false;
            }

            if (!WriteRankingMemberColumn(ref columnCell, rankingFormulaConstantPart))
            {
                return false;
            }

            // This is read after the member writer has shifted columnCell, so it is the address of
            // the first value cell. The percentage formulas divide this cell by the total.
            string? topLeftCellReference = columnCell.First().GetAddress(false, true);

            if (!WriteRankingValueColumn(ref columnCell, rankingFormulaConstantPart))
            {
                return false;
            }

            if (_includePercentages && !WritePercentagesColumn(ref columnCell, topLeftCellReference))
            {
                return false;
            }

            if (_includeCumulativePercentages && !WriteCumulativePercentagesColumn(ref columnCell, topLeftCellReference))
            {
                return false;
            }
            
            // Ends at columnCell.Column, because the last column writer leaves columnCell on the
            // column it wrote rather than moving past it.
            usedRange = currentCell.Worksheet.RangeFromRectangle(currentCell.Row, currentCell.Column, currentCell.Row + _rowCount - 1, columnCell.Column);

            // currentCell moves below the body only when a totals row follows. Without totals no
            // offset is attempted, so a table ending on the sheet's last row still succeeds.
            return (!_includeTotals) || currentCell.TryOffset(_rowCount, Directions.Vertical, out currentCell);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WriteRankingNumberColumn(ref Range column)
        {
            // Walks down the column one cell at a time, writing the rank numbers 1 to RowCount.
            // The first pass starts from the column's first cell, and later passes offset from the
            // previous cell.
            Range cell = null;
            for (int i = 0; i < column.RowCount; i++)
            {
                if (i == 0)
                {
                    cell = column.First();
                }
                else
                {
                    if (!cell.TryOffset(1, Directions.Vertical, out cell))
                    {
                        return false;
                    }
                }
                cell.Value = i + 1;
            }

            CellFormat.Apply(column.Worksheet.Workbook.GridFormats.GetCellFormat(GridFormatType.Data), column);
            // Shows the rank numbers as whole numbers.
            column.NumberFormat = "0";

            return column.TryOffset(1, Directions.Horizontal, out column);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WriteRankingMemberColumn(ref Range column, string constantPart)
        {
            // The same formula is assigned to every cell of the column. constantPart is the
            // parenthesised argument list built by GetRankingFormulaConstantPart.
            column.Formula = "=XL3RankLookup" + constantPart;
            CellFormat.Apply(column.Worksheet.Workbook.GridFormats.GetCellFormat(GridFormatType.Data), column);
            column.NumberFormat = ""; //Ignore the number format calculated in the formula because it is frequently wrong and we don't store the correct one.

            return column.TryOffset(1, Directions.Horizontal, out column);
        }

        private bool WriteRankingValueColumn(ref Range column, string constantPart)
        {
            // Uses the same argument list as the member column, so each row's value matches the
            // member ranked in that row.
            column.Formula = "=XL3ValueRankLookup" + constantPart;
            CellFormat.Apply(column.Worksheet.Workbook.GridFormats.GetCellFormat(GridFormatType.Data), column);

            // Advances only if a percentage column follows, matching the headings logic so both
            // rows end on the same column.
            return (!_includePercentages && !_includeCumulativePercentages) || column.TryOffset(1, Directions.Horizontal, out column);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WritePercentagesColumn(ref Range column, string topLeftCellReference)
        {
            // Leaves the cell blank when the value cell is an empty string, and otherwise divides
            // the value by the total. Example: a value of 250 against a total of 1000 shows as
            // 25.00%.
            column.Formula = "=IF(" + topLeftCellReference + "=\"\",\"\"," + topLeftCellReference + "/" + _totalString + ")";
            CellFormat.Apply(column.Worksheet.Workbook.GridFormats.GetCellFormat(GridFormatType.Data), column);
            column.NumberFormat = "0.00%";

            return !_includeCumulativePercentages || column.TryOffset(1, Directions.Horizontal, out column);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WriteCumulativePercentagesColumn(ref Range column, string topLeftCellReference)
        {
            // The anchor is the cell directly above the column's first cell. If no cell can be
            // reached above, false is returned and serialising stops.
            if (!column.First().TryOffset(-1, Directions.Vertical, out Range anchorCell))
            {
                return false;
            }
            string anchorReference = anchorCell.GetAddress(false, false);

            // Each row adds its own share to the anchor cell's value when that value is a number,
            // and adds 0 otherwise. For the first row the anchor sits above the body, so a text
            // heading there is not added. Example: shares of 25% and 15% give 25.00% and 40.00%.
            column.Formula = "=IF(" + topLeftCellReference + "=\"\",\"\",(" + topLeftCellReference + "/" + _totalString + ")+IF(ISNUMBER(" + anchorReference + ")," + anchorReference + ",0))";
            CellFormat.Apply(column.Worksheet.Workbook.GridFormats.GetCellFormat(GridFormatType.Data), column);
            column.NumberFormat = "0.00%";

            return true;
        }

        /// <summary>
        /// Builds
        /// "(connectionId,firstBodyCell,rankingType,rowCount,measure,\"hierarchy\",memberSet,k1,v1,...)".
        /// The measure and ranking hierarchy entries are pulled out of the slice, and every other
        /// entry is appended as a key/value pair.
        /// </summary>
        private string GetRankingFormulaConstantPart(string topLeftCellReference)
        {
            IVariable<string>? measure = null;
            string? memberSet = null;

            StringBuilder constantFormulaPart = new StringBuilder(_slice.Count * 50);  //estimated sizing to avoid expansion

            // The measures hierarchy name is read from a cube property. It identifies which slice
            // entry supplies the measure.
            string measuresHierarchyUniqueName = _dataEngine.GetCubeProp(_connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

            foreach (KeyValuePair<IVariable<string>,IVariable<string>> sliceElement in _slice)
            {
                // If several slice keys match, the last one in enumeration order wins, for both
                // the measure and the member set.
                if (sliceElement.Key.Value == measuresHierarchyUniqueName)
                {
                    measure = sliceElement.Value;
                }
                else if (sliceElement.Key.Value == _hierarchyUniqueName) //Handle ranking hierarchy as special case since it has member set, no actual selection, and needs additional arguments
                {
                    // A non-empty _levelUniqueName overrides _memberSelection and always produces
                    // "DescendantsAt" with that level.
                    memberSet = "XL3MemberSet(" + _connection.Id.ToString() + ",\"" + _hierarchyUniqueName + "\"," + sliceElement.Value.GenerateArgumentForFormula(true) + "," + (string.IsNullOrEmpty(_levelUniqueName) ? GetFunction(_memberSelection) : "\"DescendantsAt\",\"" + _levelUniqueName + "\"") + ")";
                }
                else
                {
                    constantFormulaPart.Append(",");
                    constantFormulaPart.Append(sliceElement.Key.GenerateArgumentForFormula(true));
                    constantFormulaPart.Append(",");
                    constantFormulaPart.Append(sliceElement.Value.GenerateArgumentForFormula(true));
                }
            }

            // When the slice names no measure, the measures hierarchy's DEFAULT_MEMBER is used.
            if (measure is null)
            {
                measure = new StringVariable(_dataEngine.GetHierProp(_connection, measuresHierarchyUniqueName, "DEFAULT_MEMBER"));
            }
            if (memberSet is null)
            {
                // Used when the ranking hierarchy is absent from the slice. It passes an empty
                // string where the selected member argument would go.
                memberSet = "XL3MemberSet(" + _connection.Id.ToString() + ",\"" + _hierarchyUniqueName + "\",\"\"," + (string.IsNullOrEmpty(_levelUniqueName) ? GetFunction(_memberSelection) : "\"DescendantsAt\",\"" + _levelUniqueName + "\"") + ")";
            }
            // Example: connection id 3, rowCount 10, a Bottom ranking that excludes zeros gives a
            // ranking type of 5, so the text begins "(3,<first cell>,5,10,". The measure, quoted
            // hierarchy name, member set and remaining pairs follow.
            return "(" + _connection.Id.ToString() + "," + topLeftCellReference + "," + GetRankingType().ToString() + "," + _rowCount.ToString() + "," + measure.GenerateArgumentForFormula() + ",\"" + _hierarchyUniqueName + "\"," + memberSet + constantFormulaPart.ToString() + ")";
        }

        /// <summary>
        /// The parameter hides the field of the same name, and it is the parameter that is read
        /// throughout.
        /// </summary>
        private string GetFunction(MemberSelection _memberSelection)
        {
            string memberSetFunction = "";
            switch (_memberSelection.SelectionType)
            {
                case MemberSelectionType.Level:
                    {
                        
                        // Finds the level whose LEVEL_NUMBER text equals the offset and uses its
                        // LEVEL_UNIQUE_NAME. List.Find returns null when nothing matches, and
                        // indexing that null result then throws.
                        memberSetFunction = "\"DescendantsAt\",\"" + _dataEngine.GetHierLevels(_connection, _hierarchyUniqueName).Find(delegate (Dictionary<string, string> lvl)
                        {
                            return lvl["LEVEL_NUMBER"] == _memberSelection.Offset.Value.ToString();
                        })["LEVEL_UNIQUE_NAME"] + "\"";
                        break;
                    }
                case MemberSelectionType.NextX:
                    {
                        // The offset is passed as a quoted string after "Next".
                        memberSetFunction = "\"Next\",\"" + _memberSelection.Offset.Value + "\"";
                        break;
                    }
                case MemberSelectionType.PrevX:
                    {
                        memberSetFunction = "\"Prev\",\"" + _memberSelection.Offset.Value + "\"";
                        break;
                        
                    }
                default:
                    {
                        // Any other selection type is passed as its enum name in quotes.
                        memberSetFunction = "\"" + _memberSelection.SelectionType.ToString() + "\"";
                        break; 
                    }

            }    

            return memberSetFunction;
        }

        /// <summary>
        /// Packs the options as bit flags: Bottom adds 1, excluding nulls adds 2 and excluding
        /// zeros adds 4. Example: a Bottom ranking that excludes nulls gives 3.
        /// </summary>
        private int GetRankingType() {
            return
                (_topBottom == TopBottom.Bottom ? 1 : 0) +
                (_excludeNulls ? 2 : 0) +
                (_excludeZeros ? 4 : 0);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WriteTotals(ref Range currentCell, Range bodyRange, out Range usedRange)
        {
            Range rowCell = currentCell;
            usedRange = null;

            if (!WriteRankingNumberTotal(ref rowCell))
            {
                return false;
            }

            if (!WriteRankingMemberTotal(ref rowCell))
            {
                return false;
            }

            if (!WriteRankingValueTotal(ref rowCell, bodyRange))
            {
                return false;
            }

            if (_includePercentages && !WritePercentagesTotal(ref rowCell, bodyRange))
            {
                return false;
            }

            if (_includeCumulativePercentages && !WriteCumulativePercentagesTotal(ref rowCell, bodyRange))
            {
                return false;
            }

            usedRange = currentCell.Worksheet.RangeFromRectangle(currentCell.Row, currentCell.Column, currentCell.Row, rowCell.Column);
            return true;  //Always fits as total row is taller than longest data column
        }

        private bool WriteRankingNumberTotal(ref Range rowCell)
        {
            rowCell.Value = (object)"'Total";  //escape any formulae
            return rowCell.TryOffset(1, Directions.Horizontal, out rowCell);
        }

        private bool WriteRankingMemberTotal(ref Range rowCell)
        {
            // The label shows the row count, for example "Top 10" when rowCount is 10.
            rowCell.Value = (object)("'Top " + _rowCount.ToString());  //escape any formulae
            return rowCell.TryOffset(1, Directions.Horizontal, out rowCell);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WriteRankingValueTotal(ref Range rowCell, Range bodyRange)
        {
            // Intersecting with the whole column picks out this column's body cells. If there is
            // no overlap, the cell is left empty but rowCell still advances.
            Range bodyUsedInthisColumn = bodyRange.Intersect(rowCell.EntireColumn);

            if (bodyUsedInthisColumn != null)
            {
                // Sums the value column across the body rows.
                rowCell.Formula = "=SUM(" + bodyUsedInthisColumn.GetAddress(false, false) + ")";
                CellFormat.Apply(rowCell.Worksheet.Workbook.GridFormats.GetCellFormat(GridFormatType.Data), rowCell);
            }
            return (!_includePercentages && !_includeCumulativePercentages) || rowCell.TryOffset(1, Directions.Horizontal, out rowCell);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WritePercentagesTotal(ref Range rowCell, Range bodyRange)
        {
            Range bodyUsedInthisColumn = bodyRange.Intersect(rowCell.EntireColumn);

            if (bodyUsedInthisColumn != null)
            {
                // The sum of the percentage column, shown as a percentage.
                rowCell.Formula = "=SUM(" + bodyUsedInthisColumn.GetAddress(false, false) + ")";
                CellFormat.Apply(rowCell.Worksheet.Workbook.GridFormats.GetCellFormat(GridFormatType.Data), rowCell);
                rowCell.NumberFormat = "0.00%";
            }
            return !_includeCumulativePercentages || rowCell.TryOffset(1, Directions.Horizontal, out rowCell);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "reviewed")]
        private bool WriteCumulativePercentagesTotal(ref Range rowCell, Range bodyRange)
        {
            Range bodyUsedInthisColumn = bodyRange.Intersect(rowCell.EntireColumn);

            if (bodyUsedInthisColumn != null)
            {
                // Uses the largest running total rather than a sum, since each cumulative cell
                // already includes the rows above it.
                rowCell.Formula = "=MAX(" + bodyUsedInthisColumn.GetAddress(false, false) + ")";
                CellFormat.Apply(rowCell.Worksheet.Workbook.GridFormats.GetCellFormat(GridFormatType.Data), rowCell);
                rowCell.NumberFormat = "0.00%";
            }
            return true;  //Last so never more to do!
        }
    }
}
