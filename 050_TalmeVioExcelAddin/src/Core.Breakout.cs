/*
 * Builds a breakout grid: a second report on the same connection that puts one hierarchy on rows
 * and ranks its members for the value in a chosen cell of a source grid, and adds helpers that
 * switch grid layout or non-empty settings and refresh every grid, table, slicer, chart or pivot
 * view in the workbook. SetupBreakout drives the work: it creates and places the new grid, copies
 * or links each filter of the source grid, calls SetupBreakoutAxis for the rows and then the
 * columns, and GetBreakoutSelection ties each dimension to a header cell or to the active cell. It
 * then attaches ranking through SetupBreakoutRanking or a client ranking, adds optional percentage
 * and bar members, and refreshes the new grid last. The ref arguments carry the measures cell and
 * the active-cell flag from the axis pass into the ranking step, so the axes must be set up before
 * the ranking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using GemBox.Document;
using GemBox.Presentation;
using Google.Apis.Auth.OAuth2;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using System.Xml.Linq;

using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Sql;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Publication.Advanced;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.UserInterface.Vue;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Security;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.WebServiceClient;
using TalmeVio.Xml.Serialization;

using ScintillaNET;
using Application = Microsoft.Office.Interop.Excel.Application;
using Axes = TalmeVio.Data.ReportDefinition.Axes;
using CellFormat = TalmeVio.Model.CellFormat;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using Range = TalmeVio.Excel.Model.Range;
using Task = System.Threading.Tasks.Task;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
        /// <summary>
        /// Setup the Breakout.
        /// </summary>
        /// <param name="oWB">Current workbook.</param>
        /// <param name="oSheet">Current worksheet.</param>
        /// <param name="oGrid">Current grid</param>
        /// <param name="oBreakoutCell">Breakout cell.</param>
        /// <param name="breakoutDestination">Cell where the breakout report is created.</param>
        /// <param name="breakoutSelection">Breakout member selection</param>
        /// <param name="trackActiveCell">Update breakout on active cell.</param>
        /// <param name="def">Breakout definition.</param>
        /// <param name="showPercentages">Whether to show as a percentage</param>
        /// <param name="showBar">Whether to show a bar visualization</param>
        private void SetupBreakout(Workbook oWB, Worksheet oSheet, Grid oGrid, Range oBreakoutCell, Range breakoutDestination, MemberSelection breakoutSelection, bool trackActiveCell, BreakoutDefinition def, bool showPercentages, bool showBar)
        {
            // Everything runs inside the scope returned by BeginSafeLocale, which is disposed on
            // every exit, including the early returns when the user cancels a warning.
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                // The breakout report starts empty on the source grid's connection, so dimension
                // names from the source can be looked up in it.
                Report oNewReport = WorkbookSet.DataEngine.BuildReport(oGrid.Report.Connection, false);

                // Dimensions the source report leaves unused are also made unused in the new
                // report, so only the breakout hierarchy and the copied filters shape the result.
                oGrid.Report.Axes[Axes.Unused].Dimensions.ForEach(dimMoveMe => oNewReport.FindDimension(dimMoveMe.UniqueName).Move(Axes.Unused));

                // The grid is added to the workbook before any selections or links are made,
                // because the links and the cancel path below refer to it.
                Grid oNewGrid = WorkbookSet.AddGrid(breakoutDestination, oNewReport, false);

                RefreshRequiredReports();

                // Suppresses empty rows so that only members with data appear in the breakout
                // list.
                oNewReport.Axes[Axes.Rows].NonEmpty = true;

                var oBreakoutDim = oNewReport.FindDimension(def.HierarchyUniqueName);

                // The breakout hierarchy always goes on rows, whatever axis it used in the source
                // grid.
                oBreakoutDim.Move(Axes.Rows);
                // Counts the filter dimensions visited, which gives the row offset of the current
                // filter below the filter origin, one filter per row.
                int intDim = 0;
                // Stays null unless the measures hierarchy is found among the filters or on an
                // axis, in which case it holds the cell that shows the current measure.
                Range oMeasuresRange = null;

                foreach (Dimension oDim in oGrid.Report.Axes[Axes.Filters].Dimensions)
                {
                    // A filter on the breakout hierarchy gives the starting selection of the
                    // breakout. Any other filter is linked so the new grid follows the source
                    // filter.
                    if (oDim.UniqueName == oBreakoutDim.UniqueName)
                    {
                        bool singleSelection = HasSingleMemberSelection(oDim);
                        // With visible filters and a single selection, the breakout reads its
                        // member from the filter's value cell and so follows later changes to that
                        // filter.
                        if (!oGrid.FiltersHidden && singleSelection)
                        {
                            // Cells takes row then column, so Y is the row and X the column. For
                            // example, with the filter origin at column 2, row 3 and intDim 2, the
                            // cell read is row 5, column 3: the value cell right of the third
                            // filter label.
                            var origin = oGrid.GetFiltersOrigin();
                            origin.X += 1;
                            origin.Y += intDim;
                            var memSel = new MemberSelection(new RangeSelectionItem(oSheet.Cells[origin.Y, origin.X]));
                            memSel.SelectionType = breakoutSelection.SelectionType;
                            memSel.Offset = breakoutSelection.Offset;
                            oBreakoutDim.MemberSelections.Add(memSel);
                        }
                        else
                        {
                            // Several selected members, or filters hidden from view, cannot be
                            // read from a single cell, so the selection is copied once instead,
                            // after the user confirms.
                            if (!singleSelection)
                            {
                                // Warn the user the breakout member has multiple selections.
                                if (MessageBox.Show(String.Format(TextResources.GetString("breakoutWarningStaticMultiSelectionFormat"), oDim.Caption),
                                    TextResources.GetString("Breakout"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                                {
                                    // The new grid, not drawn yet, and the links made for it so far are taken away again.
                                    RemoveGrid(oWB, breakoutDestination.Worksheet, oNewGrid, false);
                                    new ReportLinkController(oWB).DeleteLinkedReport(oNewGrid);
                                    return;
                                }
                            }

                            // Hidden filters are warned about separately, because the sheet then
                            // shows nothing to tell the user which members are selected.
                            if (oGrid.FiltersHidden)
                            {
                                // Warn the user that the filters are hidden so they may be breaking out on multiple values that are hidden.
                                if (MessageBox.Show(String.Format(TextResources.GetString("breakoutWarningStaticFiltersHiddenFormat"), oDim.Caption),
                                    TextResources.GetString("Breakout"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                                {
                                    // The new grid, not drawn yet, and the links made for it so far are taken away again.
                                    RemoveGrid(oWB, breakoutDestination.Worksheet, oNewGrid, false);
                                    new ReportLinkController(oWB).DeleteLinkedReport(oNewGrid);
                                    return;
                                }
                            }

                            using (new UnknownElementReader(oWB.ReadCustomXml))
                            {
                                // Copying the serialised XML gives the breakout dimension its own
                                // copy of the filter's selections, which will not follow later
                                // edits to the source filter.
                                oBreakoutDim.MemberSelections.Xml = oDim.MemberSelections.Xml;
                            }

                            // The dimension is rebuilt after its selections are replaced, and the
                            // requested selection type and offset are then applied to every copied
                            // selection.
                            WorkbookSet.DataEngine.RebuildDimension(oNewReport.Connection, oBreakoutDim);
                            foreach (var selection in oBreakoutDim.MemberSelections)
                            {
                                selection.SelectionType = breakoutSelection.SelectionType;
                                selection.Offset = breakoutSelection.Offset;
                            }
                        }
                    }
                    else
                    {
                        // A filter on any other hierarchy is linked through member results, so the
                        // breakout shows the same filter context as the source grid.
                        oWB.ReportLinks.AddMemberResultsLink(oGrid, oNewGrid, oDim.UniqueName);
                    }

                    // Checked for every filter, including the breakout one, so the measures filter
                    // cell is found at whatever position it sits.
                    if (oDim.UniqueName == oNewReport.MeasuresHierarchyUniqueName)
                    {
                        var origin = oGrid.GetFiltersOrigin();
                        origin.X += 1;
                        origin.Y += intDim;
                        oMeasuresRange = (Range)oSheet.Cells[origin.Y, origin.X];
                    }

                    intDim++;
                }

                // Applies the result links registered above before the axis selections are built.
                oWB.ApplyResultLinks(oGrid);

                bool blnMeasureInActiveCell = false;
                // The row-header band of the source grid at the breakout cell's row: it starts at
                // the grid's left column, and SetupBreakoutAxis steps right from there for each
                // row dimension.
                var oColMemPos = (Range)oSheet.Cells[oBreakoutCell.Row, oGrid.Position.X];
                SetupBreakoutAxis(oWB, oGrid, oNewGrid, oNewReport, Axes.Rows, oColMemPos, breakoutSelection, trackActiveCell, oBreakoutDim, ref oMeasuresRange, ref blnMeasureInActiveCell);

                // The column-header band above the breakout cell: it starts at the column-member
                // origin row, and SetupBreakoutAxis steps down from there for each column
                // dimension.
                var oRowMemPos = (Range)oSheet.Cells[oGrid.GetColumnsMemberOrigin().Y, oBreakoutCell.Column];

                SetupBreakoutAxis(oWB, oGrid, oNewGrid, oNewReport, Axes.Columns, oRowMemPos, breakoutSelection, trackActiveCell, oBreakoutDim, ref oMeasuresRange, ref blnMeasureInActiveCell);

                // Registers the breakout grid as a dependant of the source grid.
                oGrid.DependentGrids.Add(oNewGrid.Guid);

                // With tracking on, the source grid reports its active cell and is formatted for
                // it. The breakout cell is handled at once so the first drawing already matches
                // it.
                if (trackActiveCell)
                {
                    oGrid.ActiveCellTracking = true;
                    oGrid.ActiveCellApplyFormat = true;
                    new ReportLinkController(oWB).UpdateCustomSelectionLinks(oNewGrid);

                    // The source grid is redrawn only when the tracking call returns true and
                    // apply-format is still set.
                    if (new GridController(WorkbookSet.DataEngine, oWB, oGrid).HandleActiveCellTracking(oBreakoutCell))
                    {
                        if (oGrid.ActiveCellApplyFormat)
                        {
                            oWB.RefreshGrid(oGrid);
                        }
                    }
                }

                // When the breakout hierarchy is unused in the source grid, no filter or header
                // gave it a selection, so it gets a default-member selection with the requested
                // type and offset where the dimension matches.
                if (oGrid.Report.FindDimension(oBreakoutDim.UniqueName).Dimensions.Axis.ID == Axes.Unused)
                {
                    var newReportDim = oNewReport.FindDimension(oBreakoutDim.UniqueName);
                    var selection = new MemberSelection(new DefaultMember());
                    if (newReportDim == oBreakoutDim)
                    {
                        selection.SelectionType = breakoutSelection.SelectionType;
                        selection.Offset = breakoutSelection.Offset;
                    }

                    newReportDim.MemberSelections.Add(selection);
                }

                // The name returned by the cube property is looked up as the measures dimension of
                // the new report.
                string measuresHierarchy = WorkbookSet.DataEngine.GetCubeProp(oNewGrid.Report.Connection, "CALROTIA_MEASURES_HIERARCHY_UNIQUE_NAME");

                Dimension measures;
                // Falls back to the first filter dimension; First throws InvalidOperationException
                // if the new report has no filters.
                if (!oNewGrid.Report.TryFindDimension(measuresHierarchy, out measures))
                {
                    // There is no measure dimension, use the first dimension instead.
                    measures = oNewGrid.Report.Axes[Axes.Filters].Dimensions.First();
                }

                // The measures go on columns, so each breakout row shows its measure values
                // across.
                measures.Move(Axes.Columns);

                // Ranking is now handled at the dimension member level via the SetFunctions collection
                SetFunctionCollection setFunctions = DatabaseCapabilities.Enabled(WorkbookSet.DataEngine, oNewGrid.Report.Connection, DatabaseCapabilities.Capabilities.SetFunctionsOnDimension) ?
                     oBreakoutDim.SetFunctions : oBreakoutDim.Dimensions.Axis.SetFunctions;

                // When ranking on a dimension or axis is not available, ranking is done on the
                // client instead, sliced by the first measure selection or by the default member
                // if there is none.
                if (DatabaseCapabilities.Disabled(WorkbookSet.DataEngine, oGrid.Report.Connection, DatabaseCapabilities.Capabilities.RankingOnDimensionOrAxis))
                {
                    List<SelectionItem> sliceItems = new List<SelectionItem>();
                    SelectionItem strMeasure = null;

                    if (measures.MemberSelections.Any())
                    {
                        using (new UnknownElementReader(oWB.ReadCustomXml))
                        {
                            SelectionItem.TryReadSelectionItem(measures, measures.MemberSelections[0].Item.Xml, out strMeasure);
                        }
                    }
                    else
                    {
                        strMeasure = new DefaultMember();
                    }

                    sliceItems.Add(strMeasure);

                    new GridController(WorkbookSet.DataEngine, oWB, oNewGrid).PivotTable.AddClientRanking(sliceItems, new BoolVariable(def.DoTop), new IntVariable(def.Count));
                }
                else
                {
                    SetFunction setFunction;

                    // With ShowOthers, the members beyond the top or bottom count are summed into
                    // one total member captioned from the Others resource, using the same ranking
                    // settings.
                    if (def.ShowOthers)
                    {
                        SubsetGrouping oSubset = new SubsetGrouping();
                        oSubset.Type = SubsetGrouping.SubsetGroupingTypes.Total;
                        oSubset.AggregateMemberCaption = TextResources.GetString("Others");
                        SetupBreakoutRanking(oGrid, oWB, def, trackActiveCell, oNewReport, oMeasuresRange, blnMeasureInActiveCell, oSubset.Ranking);
                        setFunction = oSubset;
                    }
                    else
                    {
                        Ranking oRanking = new Ranking();
                        SetupBreakoutRanking(oGrid, oWB, def, trackActiveCell, oNewReport, oMeasuresRange, blnMeasureInActiveCell, oRanking);
                        setFunction = oRanking;
                    }

                    // For connections that report IsQlik, the set function is converted before it
                    // is stored.
                    if (oGrid.Report.Connection.Type.IsQlik())
                    {
                        setFunction = Data.Qlik.QlikReportDefinition.QlikDimensionFunction.Convert(setFunction);
                    }

                    setFunctions.Add(setFunction);
                }

                // Adds a client-side member at the end of the measures that divides each row's
                // value by the breakout cell's value.
                if (showPercentages)
                {

                    var pm = new ClientCalculatedMember();
                    // A fresh GUID gives each percentage member its own unique name.
                    pm.UniqueName = Guid.NewGuid().ToString();
                    pm.LinkedDimensions.Add(measures.UniqueName);
                    pm.LinkedMemberType = LinkedMemberType.EndPosition;
                    pm.Caption = "% of total";
                    if (trackActiveCell)
                    {
                        // When tracking, the grid's position cell is passed to XL3ActiveCellValue,
                        // so the divisor changes as the active cell moves.
                        string sRangeAddress = ((Range)oSheet.Cells[oGrid.Position]).ExcelRange.get_Address(true, true, XlReferenceStyle.xlR1C1);
                        // The sheet name is added only when the breakout is drawn on another
                        // sheet, because an address without it refers to the breakout grid's own
                        // sheet.
                        if (breakoutDestination.Worksheet != oBreakoutCell.Worksheet)
                        {
                            sRangeAddress = $"'{oBreakoutCell.Worksheet.Name}'!{sRangeAddress}";
                        }

                        // RC[-1] is the cell one column to the left, the measure value of the same
                        // row. The If returns 0 when the divisor is 0, which avoids a
                        // division-by-zero error.
                        pm.Formula = $"=If(XL3ActiveCellValue({sRangeAddress})=0,0,RC[-1]/XL3ActiveCellValue({sRangeAddress}))";
                    }
                    else
                    {
                        // Example: a breakout cell at C5 gives the absolute address R5C3, so the
                        // formula becomes =If(R5C3=0,0,RC[-1]/R5C3), or uses 'Sheet1'!R5C3 when
                        // the breakout is on another sheet.
                        string sRangeAddress = oBreakoutCell.ExcelRange.get_Address(true, true, XlReferenceStyle.xlR1C1);
                        if(breakoutDestination.Worksheet != oBreakoutCell.Worksheet)
                        {
                            sRangeAddress = $"'{oBreakoutCell.Worksheet.Name}'!{sRangeAddress}";
                        }
                        pm.Formula = $"=If({sRangeAddress}=0,0,RC[-1]/{sRangeAddress})";
                    }
                    oNewGrid.Report.ClientCalculatedMembers.Add(pm);

                    // Formats the percentage column as two-decimal percentages, so 0.1234 shows as
                    // 12.34%, in the breakout cell's font size.
                    oWB.GridFormats.GetOrAddSliceHighlight("", new List<string> { measures.UniqueName }, new List<string> { pm.Caption }, null, new CellFormat() { NumberFormat = "0.00%", FontSize = oBreakoutCell.FontSize, Protected = CellFormat.DoFormatting.On });


                    // The bar member is added after the percentage member, so its RC[-1] refers to
                    // the percentage column.
                    if (showBar)
                    {
                        var barMember = new ClientCalculatedMember();
                        barMember.LinkedDimensions.Add(measures.UniqueName);
                        barMember.LinkedMemberType = LinkedMemberType.EndPosition;
                        barMember.Caption = "Bar %";
                        barMember.Formula = $"=Xl3SparkBarM(RC[-1],1)";
                        oNewGrid.Report.ClientCalculatedMembers.Add(barMember);
                        // The number format ";;;" hides the bar cell's own value, and the second
                        // format sets the fore colour.
                        oWB.GridFormats.GetOrAddSliceHighlight("", new List<string> { measures.UniqueName }, new List<string> { barMember.Caption }, new CellFormat() { NumberFormat = ";;;" }, new CellFormat() { ForeColor = System.Drawing.Color.FromArgb(83, 141, 213), Protected = CellFormat.DoFormatting.On });

                    }

                }

                if (trackActiveCell)
                {
                    // A tracking breakout is titled after the source grid, because the cell it
                    // follows changes. A fixed breakout is titled with its cell address.
                    oNewGrid.Title = $"Breakout of {oGrid.Caption}";
                }
                else
                {
                    oNewGrid.Title = $"Breakout of {oBreakoutCell.GetAddress(true, true)}";
                }
                // Shows the new grid as a compact list: title above the data, filters and
                // dimension labels hidden, no gap after the filters, and no drill indicators or
                // indentation.
                oNewGrid.TitlePosition = Grid.TitlePositions.AboveData;
                oNewGrid.UseTitle = true;
                oNewGrid.FiltersHidden = true;
                oNewGrid.HideDimensionLabels = true;
                oNewGrid.AutoFitColumns = true;
                oNewGrid.AutoFitRows = false;
                oNewGrid.GapBetweenFiltersAndData = 0;
                oNewGrid.ShowDrillIndicator = false;
                oNewGrid.IndentDrilledMembers = false;

                // The new grid is drawn only after all selections, links, ranking and members are
                // in place.
                oWB.RefreshGrid(oNewGrid);

                RefreshRequiredReports(oWB);

            }
        }

        /// <summary>
        /// Set up the breakout axis.
        /// </summary>
        /// <param name="oWB">Workbook.</param>
        /// <param name="oGrid">Grid.</param>
        /// <param name="oNewGrid">Breakout Grid.</param>
        /// <param name="oNewReport">Report Definition.</param>
        /// <param name="axis">Pivot Table Axis.</param>
        /// <param name="oMemPos">Breakout Member Postiion.</param>
        /// <param name="breakoutSelection">Breakout member selection</param>
        /// <param name="trackActiveCell">Update breakout on active cell.</param>
        /// <param name="oBreakoutDim">Breakout Dimension.</param>
        /// <param name="oMeasuresRange">Measures Range.</param>
        /// <param name="blnMeasureInActiveCell">Measure Dimension in Active Cell.</param>
        private void SetupBreakoutAxis(Workbook oWB, Grid oGrid, Grid oNewGrid, Report oNewReport, Axes axis, Range oMemPos, MemberSelection breakoutSelection, bool trackActiveCell, Dimension oBreakoutDim, ref Range oMeasuresRange, ref bool blnMeasureInActiveCell)
        {
            // Each source dimension on this axis gets a selection in the new report that reads
            // from the header cell at oMemPos, or from the active cell when tracking.
            var dims = oGrid.MembersOnAxis(axis);
            foreach (var m in dims)
            {
                var oDim = oNewReport.FindDimension(m.UniqueName);
                MemberSelection selection = GetBreakoutSelection(oGrid, oWB, trackActiveCell, oMemPos, oDim, oNewGrid);

                // Only the breakout dimension gets the requested selection type and offset; the
                // others take their member as is.
                if (oDim == oBreakoutDim)
                {
                    selection.SelectionType = breakoutSelection.SelectionType;
                    selection.Offset = breakoutSelection.Offset;
                }

                // A measures hierarchy on this axis makes its header cell the measures source,
                // which replaces any filter cell found before, and marks the measure as following
                // the active cell.
                if (m.UniqueName == oNewReport.MeasuresHierarchyUniqueName)
                {
                    oMeasuresRange = oMemPos;
                    blnMeasureInActiveCell = true;
                }

                // Axis dimensions still unused in the new report become filters, so their selected
                // member narrows the breakout. The breakout dimension is excluded because it stays
                // on rows.
                if (oDim != oBreakoutDim && oDim.Dimensions.Axis.ID == Axes.Unused)
                {
                    // Move the other dimension onto the filters
                    oDim.Move(Axes.Filters);
                }

                // Steps one cell along the header band. For example, row dimensions read from B10,
                // then C10; column dimensions read from D3, then D4.
                oMemPos = (Range)(axis == Axes.Rows ? oMemPos.Offset(0, 1) : oMemPos.Offset(1, 0));
            }
        }

        /// <summary>
        /// Setup Breakout Ranking
        /// </summary>
        /// <param name="oGrid">Grid</param>
        /// <param name="oWB">Workbook.</param>
        /// <param name="def">Breakout definition.</param>
        /// <param name="trackActiveCell">Whether to track active cell or not</param>
        /// <param name="oNewReport">The new Breakout report</param>
        /// <param name="oMeasuresRange">Measures Range.</param>
        /// <param name="blnMeasureInActiveCell">Flag determining if active cell is enabled.</param>
        /// <param name="oRanking">Target ranking for populate settings.</param>
        private void SetupBreakoutRanking(Grid oGrid, Workbook oWB, BreakoutDefinition def, bool trackActiveCell, Report oNewReport, Range oMeasuresRange, bool blnMeasureInActiveCell, Ranking oRanking)
        {
            // Copies count, direction and the zero or null exclusions from the definition; the
            // slice below picks the measure the members are ranked by.
            oRanking.Count = new IntVariable(def.Count);
            oRanking.IsTop = new BoolVariable(def.DoTop);
            oRanking.ExcludeZeroes = def.ExcludeZero;
            oRanking.ExcludeNulls = def.ExcludeNull;
            // The slice is a fresh measures dimension, so it has no selections until the one
            // chosen below is added.
            var oSlice = WorkbookSet.DataEngine.InitDimension(oNewReport.Connection, oNewReport.MeasuresHierarchyUniqueName);

            MemberSelection measureSelection;
            // Both flags must be set for the measure to follow the active cell. Otherwise the
            // measures cell is used, and when there is none the current member is used.
            if (trackActiveCell & blnMeasureInActiveCell)
            {
                measureSelection = new MemberSelection(new ActiveCellSelectionItem(oWB, oGrid, oNewReport.MeasuresHierarchyUniqueName));
            }
            else
            {
                if (oMeasuresRange != null)
                {
                    measureSelection = new MemberSelection(new RangeSelectionItem(oMeasuresRange));
                }
                else
                {
                    measureSelection = new MemberSelection(new CurrentMember());
                }
            }
            oSlice.MemberSelections.Add(measureSelection);
            oRanking.Slice.Add(oSlice);
        }
        /// <summary>
        /// Get a breakout selection that matches a dimension in the new breakout report
        /// </summary>
        /// <param name="oGrid">Grid</param>
        /// <param name="oWB">Workbook</param>
        /// <param name="trackActiveCell">Whether to track active cell or not</param>
        /// <param name="oMemPos">Member position on the axis</param>
        /// <param name="oNewDim">The target dimension in the new breakout report</param>
        /// <param name="oNewGrid">The new breakout grid</param>
        /// <returns></returns>
        private static MemberSelection GetBreakoutSelection(Grid oGrid, Workbook oWB, bool trackActiveCell, Range oMemPos, Dimension oNewDim, Grid oNewGrid)
        {
            // The item reads the member either from the cell the user selects in the source grid
            // or from the fixed header cell at oMemPos.
            SelectionItem item;
            if (trackActiveCell)
            {
                item = new ActiveCellSelectionItem(oWB, oGrid, oNewDim.UniqueName);
            }
            else
            {
                item = new RangeSelectionItem(oMemPos);
            }
            var selection = new MemberSelection(item);
            // The selection is added before it is returned, so any type or offset set later by the
            // caller changes the stored selection.
            oNewDim.MemberSelections.Add(selection);

            return selection;
        }

        /// <summary>
        /// Check if a dimension has a single member selection.
        /// </summary>
        /// <param name="oDim">Dimension</param>
        /// <returns>Has the given dimension a single member selection.</returns>
        private static bool HasSingleMemberSelection(Dimension oDim)
        {
            // No selection counts as a single member, and more than one selection never does.
            switch (oDim.MemberSelections.Count)
            {
                case 0:
                    return true;
                case 1:
                    // With exactly one selection, only the listed selection types count as a
                    // single member; any other type returns false.
                    MemberSelectionType type = oDim.MemberSelections[0].SelectionType;
                    return type == MemberSelectionType.Text ||
                        type == MemberSelectionType.None ||
                        type == MemberSelectionType.Member ||
                        type == MemberSelectionType.Text ||
                        type == MemberSelectionType.Parent ||
                        type == MemberSelectionType.LagMember;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Not intended for public use, but there are quite a few things that call this.
        /// </summary>
        /// <param name="compact"></param>
        internal void ToggleGridCompactStyle(bool compact)
        {
            // Does nothing when the active cell is outside any grid.
            Grid oGrid = GetActiveGrid(WorkbookSet.ActiveCell);
            if (oGrid is not null)
            {
                oGrid.Layout = compact ? MultidimensionalLayouts.Compact : MultidimensionalLayouts.Outline;
                Workbook oWB = WorkbookSet.GetWorkbook();
                // The controller is told about the layout change before the grid is redrawn.
                GetGridController(oWB, oGrid).LayoutChanged();
                oWB.RefreshGrid(oGrid);
                RefreshRequiredReports(oWB);
            }
        }

        /// <summary>
        /// Not intended for public use!
        /// Toggle Axis Non Empty Setting
        /// </summary>

        /// <param name="axis"></param>
        /// <param name="NonEmpty"></param>
        internal void ToggleGridNonEmpty(Axes axis, bool NonEmpty)
        {
            Grid activeGrid = GetActiveGrid(WorkbookSet.ActiveCell);
            if (activeGrid is not null)
            {
                // Sets the flag on the whole axis of the active grid, then redraws it and the
                // reports that depend on it.
                activeGrid.Report.Axes[axis].NonEmpty = NonEmpty;
                var oWB = WorkbookSet.GetWorkbook();
                oWB.RefreshGrid(activeGrid);

                RefreshRequiredReports(oWB);
            }
        }

        /// <summary>
        /// Refreshes every table on every worksheet of the current workbook, then the reports that
        /// depend on them.
        /// </summary>
        internal void RefreshAllTables()
        {
            var wb = WorkbookSet.GetWorkbook();

            wb.Worksheets.SelectMany(ws => ws.Tables, (ws, tbl) => tbl).ForEach(t => wb.RefreshTable(t));

            RefreshRequiredReports(wb);
        }

        /// <summary>
        /// Refreshes every grid on every worksheet of the current workbook, then the reports that
        /// depend on them.
        /// </summary>
        internal void RefreshAllGrids()
        {
            var wb = WorkbookSet.GetWorkbook();

            wb.Worksheets.SelectMany(ws => ws.Grids, (ws, grd) => grd).ForEach(g => wb.RefreshGrid(g));

            RefreshRequiredReports(wb);
        }

        /// <summary>
        /// Rebuilds each grid's report and redraws only its dimension labels, using the
        /// DrawDimensionLabels refresh mode. Dependent reports are not refreshed here.
        /// </summary>
        internal void RefreshAllDimensionLabels(Workbook wb)
        {
            foreach (Worksheet ws in wb.Worksheets)
            {
                foreach (Grid g in ws.Grids)
                {
                    WorkbookSet.DataEngine.RebuildReport(g.Report);
                    ExcelBookReportsSerialiser.SerialiseGrid(WorkbookSet.DataEngine, g, WorkbookSet, ws.Workbook, ws, Grid.RefreshMode.DrawDimensionLabels, LinkController, false);
                }
            }
        }

        internal void RefreshAllDimensionSlicers(bool currentSheetOnly = false)
        {
            var wb = WorkbookSet.GetWorkbook();

            // Collects the slicers of the active worksheet or of the whole workbook, and skips
            // null entries.
            var slicers = currentSheetOnly ? wb.ActiveWorksheet.GetOleObjects<DimensionSlicerView>() : wb.GetOleObjects<DimensionSlicerView>();
            foreach (var s in slicers)
            {
                if (s is not null) s.RefreshSlicer();
            }
        }

        internal void RefreshAllSmallMultipleCharts()
        {
            var wb = WorkbookSet.GetWorkbook();

            foreach (var s in wb.GetOleObjects<ISmallMultipleChart>())
            {
                // Null entries are skipped; every chart is refreshed with the same fixed flags.
                if (s is not null) s.RefreshChart(false, true, true, false);
            }
        }

        internal void RefreshAllPivotViews()
        {
            var wb = WorkbookSet.GetWorkbook();

            // Only connections whose type is a pivot definition are refreshed, by their ids.
            var ids = wb.Connections.Where(conn => conn.Type.IsPivotDefinition()).Select(conn => conn.Id);

            wb.RefreshConnectionObjects(ids);

            RefreshRequiredReports();
        }

        internal void RefreshAllWithOverride(bool grids, bool tables, bool slicers, bool smallmultiples, bool freestyle, bool currentSheetOnly = false)
        {
            // The refresh override stays active for the whole RefreshAll call and is disposed
            // afterwards, even if the refresh throws.
            using (ExcelBookReportsSerialiser.BeginRefreshOverride(true))
            {
                RefreshAll(grids, tables, slicers, smallmultiples, freestyle, currentSheetOnly);
            }
        }
    }
}
