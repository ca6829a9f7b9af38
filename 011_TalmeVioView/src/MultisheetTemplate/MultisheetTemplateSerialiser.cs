using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Logging;
using Range = TalmeVio.Model.Range;
using static TalmeVio.Data.ReportDefinition.CustomSelectionItem;

namespace TalmeVio.View.MultisheetTemplate
{
    /// <summary>
    /// Create a workbook using a single sheet control based on another source/template workbook.
    /// </summary>
    public abstract class MultisheetTemplateSerialiser
    {
        /// <summary>
        /// Defined name on the sheet that holds control information.
        /// Headers must be "SheetName" string, non-blank,
        /// "ColumnMembers" string, non-blank,
        /// "ColumnHierarchies" string, non-blank
        /// "RowMembers" string, non-blank,
        /// "RowHierarchies" string
        /// "TabColor" string
        /// </summary>
        protected internal const string SheetsConfigName = "SheetsConfig";

        /// <summary>
        /// Column name for SheetName in SheetsConfig control range. Table
        /// values must be non-blank.
        /// </summary>
        protected internal const string SheetConfig_Name = "SheetName";
        /// <summary>
        /// Column name for ColumnHierarchies in SheetsConfig control range. Table
        /// values must be non-blank.
        /// </summary>
        protected internal const string SheetConfig_ColumnHiers = "ColumnHierarchies";
        /// <summary>
        /// Column name for ColumnMembers in SheetsConfig control range. Table
        /// values must be non-blank.
        /// </summary>
        protected internal const string SheetConfig_Columns = "ColumnMembers";
        /// <summary>
        /// Column name for RowHierarchies in SheetsConfig control range. Table
        /// values are optional.
        /// </summary>
        protected internal const string SheetConfig_RowHiers = "RowHierarchies";
        /// <summary>
        /// Column name for RowMembers in SheetsConfig control range. Table
        /// values must be non-blank.
        /// </summary>
        protected internal const string SheetConfig_Rows = "RowMembers";
        /// <summary>
        /// Column name for Tab color in SheetsConfig control range. Table
        /// values are optional.
        /// </summary>
        protected internal const string SheetConfig_TabColor = "TabColor";

        /// <summary>
        /// Column name for ConnectionID in SheetsConfig control range. Table
        /// values are optional.
        /// </summary>
        protected internal const string SheetConfig_ConnId = "ConnectionID";

        /// <summary>
        /// Column name for FilterArea in SheetsConfig control range. Table
        /// values are optional.
        /// </summary>
        protected internal const string SheetConfig_Filters = "FilterArea";

        // InputVariables

        /// <summary>
        /// Overall start column for pasting on template and generated sheets. Optional.
        /// </summary>
        protected internal const int InputVariables_StartColumn_Default = 2;
        /// <summary>
        /// Overall start row for pasting on template and generated sheets. Optional.
        /// </summary>
        protected internal const int InputVariables_StartRow_Default = 2;
        /// <summary>
        /// Numeric value for overall start column for pasting on template and generated sheets.
        /// </summary>
        protected internal const string InputVariables_StartColumn = "StartColumn";
        /// <summary>
        /// Numeric value for overall start row for pasting on template and generated sheets.  
        /// </summary>
        protected internal const string InputVariables_StartRow = "StartRow";
        /// <summary>
        /// Do columns need to be autofitted
        /// </summary>
        protected internal const bool InputVariables_AutofitColumns_Default = false;
        /// <summary>
        /// Should columns be autofitted on the generated sheets.
        /// </summary>
        protected internal const string InputVariables_AutofitColumns = "AutofitColumns";

        /// <summary>
        /// Default value for string replacement for nulls on template sheet. Optional.
        /// </summary>
        protected internal const string InputVariables_NullReplacement_Default = null;
        /// <summary>
        /// String replacement for nulls on template sheet. Optional.
        /// </summary>
        protected internal const string InputVariables_NullReplacement = "NullReplacement";
        /// <summary>
        /// Default value for string to replace for invalid members on template sheet . Optional.
        /// </summary>
        protected internal const string InputVariables_InvalidMemberReplacement_Default = "#mem!";
        /// <summary>
        /// String to replace for invalid members on template sheet . Optional.
        /// </summary>
        protected internal const string InputVariables_InvalidMemberReplacement = "InvalidMemberReplacement";
        /// <summary>
        /// Default replace 0 values with null? Optional.
        /// </summary>
        protected internal const bool InputVariables_ReplaceZeroWithNull_Default = false;
        /// <summary>
        /// Replace 0 values with null on template sheet? Optional.
        /// </summary>
        protected internal const string InputVariables_ReplaceZeroWithNull = "ReplaceZeroWithNull";
        /// <summary>
        /// Default select member mode. Optional.
        /// </summary>
        protected internal const MemberModes InputVariables_MemberMode_Default = MemberModes.Default;
        /// <summary>
        /// Select mode. Optional.
        /// </summary>
        protected internal const string InputVariables_MemberMode = "MemberMode";
        /// <summary>
        /// Default select if warn on invalid members. Optional.
        /// </summary>
        protected internal const bool InputVariables_WarnOnInvalidMembers_Default = false;
        /// <summary>
        /// Select if warn on invalid members. Optional.
        /// </summary>
        protected internal const string InputVariables_WarnOnInvalidMembers = "WarnOnInvalidMembers";
        /// <summary>
        /// Default select blank handling
        /// </summary>
        protected internal const BlankHandling InputVariables_BlankHandling_Default = BlankHandling.Exclude;
        /// <summary>
        /// Select blank handling
        /// </summary>
        protected internal const string InputVariables_BlankHandling = "BlankHandling";
        /// <summary>
        /// Default replace formulae with values on write
        /// </summary>
        protected internal const bool InputVariables_ReplaceFormulaeWithValues_Default = false;
        /// <summary>
        /// Replace formulae with values on write
        /// </summary>
        protected internal const string InputVariables_ReplaceFormulaeWithValues = "ReplaceFormulaeWithValues";

        // On columns
        /// <summary>
        /// Default suppress nulls on refresh for columns
        /// </summary>
        protected internal const bool InputVariables_ColumnsSuppressNullsOnRefresh_Default = false;
        /// <summary>
        /// Suppress nulls on refresh for columns
        /// </summary>
        protected internal const string InputVariables_ColumnsSuppressNullsOnRefresh = "ColumnsSuppressNullsOnRefresh";
        /// <summary>
        /// Default suppress zeros on refresh for columns
        /// </summary>
        protected internal const bool InputVariables_ColumnsSuppressZerosOnRefresh_Default = false;
        /// <summary>
        /// Suppress zeros on refresh for columns
        /// </summary>
        protected internal const string InputVariables_ColumnsSuppressZerosOnRefresh = "ColumnsSuppressZerosOnRefresh";
        /// <summary>
        /// Default maximum blanks allowed before break for columns
        /// </summary>
        protected internal const int InputVariables_ColumnsMaxBlanksAllowedBeforeBreak_Default = 1;
        /// <summary>
        /// Maximum blanks allowed before break for columns
        /// </summary>
        protected internal const string InputVariables_ColumnsMaxBlanksAllowedBeforeBreak = "ColumnsMaxBlanksAllowedBeforeBreak";

        // On rows
        /// <summary>
        /// Default suppress nulls on refresh for rows
        /// </summary>
        protected internal const bool InputVariables_RowsSuppressNullsOnRefresh_Default = false;
        /// <summary>
        /// Suppress nulls on refresh for rows
        /// </summary>
        protected internal const string InputVariables_RowsSuppressNullsOnRefresh = "RowsSuppressNullsOnRefresh";
        /// <summary>
        /// Default suppress zeros on refresh for rows
        /// </summary>
        protected internal const bool InputVariables_RowsSuppressZerosOnRefresh_Default = false;
        /// <summary>
        /// Suppress zeros on refresh for rows
        /// </summary>
        protected internal const string InputVariables_RowsSuppressZerosOnRefresh = "RowsSuppressZerosOnRefresh";
        /// <summary>
        /// Default maximum blanks allowed before break for rows
        /// </summary>
        protected internal const int InputVariables_RowsMaxBlanksAllowedBeforeBreak_Default = 1;
        /// <summary>
        /// Maximum blanks allowed before break for rows
        /// </summary>
        protected internal const string InputVariables_RowsMaxBlanksAllowedBeforeBreak = "RowsMaxBlanksAllowedBeforeBreak";

        // InputRanges
        /// <summary>
        /// Range specifying what columns (members on columns axis) are to be
        /// shown. Optional.
        /// </summary>
        protected internal const string InputRange_ColumnVisible = "ColumnVisible";
        /// <summary>
        /// Range specifying what columns (members on columns axis) are to be 
        /// hidden. Optional.
        /// </summary>
        protected internal const string InputRange_ColumnHidden = "ColumnHidden";
        /// <summary>
        /// Range specifying what rows (members on rows axis) are to be 
        /// shown. Optional.
        /// </summary>
        protected internal const string InputRange_RowVisible = "RowVisible";
        /// <summary>
        /// Range specifying what rows (members on rows axis) are to be 
        /// hidden. Optional.
        /// </summary>
        protected internal const string InputRange_RowHidden = "RowHidden";
        /// <summary>
        /// Range specifying what column (on columns axis) number scaling is to be 
        /// applied. Optional.
        /// </summary>
        protected internal const string InputRange_ColumnNumberScaling = "ColumnNumberScaling";
        /// <summary>
        /// Range specifying what rows (on rows axis) number scaling is to be 
        /// applied. Optional.
        /// </summary>
        protected internal const string InputRange_RowNumberScaling = "RowNumberScaling";
        /// <summary>
        /// Range containing header area. Optional.
        /// </summary>
        protected internal const string InputRange_SheetHeader = "SheetHeader";
        /// <summary>
        /// Range containing footer area. Optional.
        /// </summary>
        protected internal const string InputRange_SheetFooter = "SheetFooter";

        // OutputVariables
        /// <summary>
        /// Name for single sheet template target sheet.
        /// </summary>
        protected internal const string OutputVariables_SheetName = "SheetName";
        /// <summary>
        /// Output date/time for this report run
        /// </summary>
        protected internal const string OutputVariables_RunDateTime = "RunDate";

        /// <summary>
        /// Logger.
        /// </summary>
        protected TalmeVioLogger Logger;

        /// <summary>
        /// Data Engine
        /// </summary>
        protected DataEngine DataEngine;

        /// <summary>
        /// The resulting workbook
        /// </summary>
        public Workbook TargetBook { get; protected set; }

        /// <summary>
        /// The single template workbook
        /// </summary>
        protected Workbook TemplateBook;

        /// <summary>
        /// Constructor.
        /// </summary>
        public MultisheetTemplateSerialiser(DataEngine de,
                                        Workbook templateBook)
        {
            Logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

            DataEngine = de;

            TemplateBook = templateBook;
        }

        /// <summary>
        /// Generate a workbook, using a single shared template sheet.
        /// </summary>
        public virtual void GenerateWorkbook()
        {
            Logger.Verbose("MultisheetTemplateSerialiser GenerateWorkbook started.");

            using (Logger.InformationTimer("MultisheetTemplateSerialiser GenerateWorkbook").WithCallerName())
            {
                // Get configs and resolve
                List<SheetConfig> configs = ReadSheetsConfig().ToList();

                // empty sheets list - freak
                if (configs.Count == 0)
                {
                    throw new InvalidOperationException("Found zero sheet configurations");
                }

                // Resolve from the configs
                foreach (SheetConfig cfg in configs)
                {
                    ResolveConfig(cfg);
                }

                // Validate
                foreach (SheetConfig cfg in configs)
                {
                    ValidateConfig(cfg);
                }

                // Create a new workbook       
                TargetBook = CreateWorkbook();
                // Only the first sheet of the new workbook is kept. It holds the output sheets'
                // place and is deleted after they are added, so the book is never left with no
                // sheets.
                while (TargetBook.Worksheets.Count > 1)
                {
                    // out with local templates
                    TargetBook.Worksheets[TargetBook.Worksheets.Count - 1].Delete();
                }

                // take away the common source worksheet
                var emptySheet = TargetBook.Worksheets[0];

                // set the runtime name
                var now = DateTime.Now;

                // The names for each sheet are unique to that sheet. SheetFromAFormula
                // when we create sheets we just set the formula for this sheet. The
                // sheet names come of their own accord because they are unique to the
                // sheet.

                // This has to be a reformatted as a string that works across locales globally.
                NowFormula = $"=DATE({now.Year},{now.Month},{now.Day}) + TIME({now.Hour},{now.Minute},{now.Second})";
                // This sets the workbook-scoped run-date name. A sheet-scoped one is set per sheet
                // in CreateOutputSheet.
                SetNameFormula(GetName(OutputVariables_RunDateTime), NowFormula);

                // Create the output sheets
                foreach (SheetConfig cfg in configs)
                {
                    Logger.Verbose("MultisheetTemplateSerialiser CreateOutputSheet for {templateName} started.", cfg.SheetName);

                    using (Logger.InformationTimer("MultisheetTemplateSerialiser CreateOutputSheet for {templateName}", cfg.SheetName).WithCallerStep(nameof(CreateOutputSheet)))
                    {
                        CreateOutputSheet(cfg);
                    }
                }

                // delete the template dump sheet sheet
                emptySheet.Delete();

                // we need to reselect rather than using selectedSheet,
                // otherwise if this was deselected when selectedSheet
                // was saved then we will still get the wrong one
                TargetBook.ActiveWorksheet = TargetBook.Worksheets[0];

                // Calculation must finish before PostCalculateOutputSheet freezes formulae into
                // values. Otherwise stale results would be stored.
                TargetBook.Calculate();

                // now do some re-copies, a kind of extended post eval
                foreach (SheetConfig cfg in configs)
                {
                    PostCalculateOutputSheet(cfg);
                }
            }
        }

        private static void SetNameFormula(IName name, string formula)
        {
            if (name == null)
            {
                // something like a cleared formula with a filter area
                // so we are OK not to find a name here
                return;
            }

            // A name with no range is given the formula directly. A range-backed name has the
            // formula written into its cell.
            if (name.RefersToRange == null)
            {
                name.RefersTo = formula;
            }
            else
            {
                name.RefersToRange.Formula = formula;
            }
        }

        private static void SetNameValue(IName name, string text)
        {
            if (name == null)
            {
                // something like a cleared formula with a filter area
                // so we are OK not to find a name here
                return;
            }

            if (name.RefersToRange == null)
            {
                // A constant name gets an escaped string formula. A cell gets a leading
                // apostrophe, so the text stays text even if it looks like a number or a date.
                name.RefersTo = "=" + SpreadsheetCommon.EscapeString(text);
            }
            else
            {
                name.RefersToRange.Value = "'" + text;
            }
        }

        /// <summary>
        /// Fetch workbook.
        /// </summary>
        protected abstract Workbook CreateWorkbook();

        /// <summary>
        /// Common functionality for creating an output sheet
        /// </summary>
        private void CreateOutputSheet(SheetConfig cfg)
        {
            // output the data
            Worksheet templateSheet = cfg.SourceWorksheet;

            bool sheetNameFound = false;
            IName sheetNameName = GetName(OutputVariables_SheetName, cfg);
            if (sheetNameName != null)
            {
                SetNameValue(sheetNameName, cfg.SheetName);
                sheetNameFound = true;
            }

            IName runNameName = GetName(OutputVariables_RunDateTime, cfg);
            if (runNameName != null)
            {
                SetNameFormula(runNameName, NowFormula);
                sheetNameFound = true;
            }

            // The template book is recalculated so that formulae reading the sheet-name or
            // run-date names reflect this sheet before its cells are copied.
            if (sheetNameFound)// We have set the name on the main sheet
            {
                TemplateBook.Calculate();
            }

            // The new sheet is also stored on the config, because PostCalculateOutputSheet needs
            // it after the whole workbook has been calculated.
            Worksheet targetSheet = cfg.TargetInfo.Worksheet = TargetBook.Worksheets.Add(cfg.SheetName);

            string tabColor = GetInputVar(SheetConfig_TabColor, cfg, (string) null);
            if (!tabColor.IsNullOrEmpty())
            {
                // A colour string that cannot be parsed is logged and ignored, so the sheet is
                // still produced without a tab colour.
                try
                {
                    targetSheet.Tab.Color = ColorTranslator.FromHtml(tabColor);
                }
                catch(System.Exception e)
                {
                    Logger.Error(e, "Invalid tab color {color} i sheet {sheet}", tabColor, cfg.SheetName);
                }
            }

            // Input values are 1-based, so subtracting 1 gives 0-based indices. Values below 1 are
            // clamped to 0.
            int startCol = GetInputVar(InputVariables_StartColumn, cfg, InputVariables_StartColumn_Default) - 1;
            int startRow = GetInputVar(InputVariables_StartRow, cfg, InputVariables_StartRow_Default) - 1;
            startCol = Math.Max(startCol, 0);
            startRow = Math.Max(startRow, 0);

            Point outputTopLeft = new Point(startCol, startRow);

            // Leave an offset for hierarchy names
            Point colAreaStart = new Point(cfg.RowsRange.Column, cfg.ColumnsRange.Row);
            Point rowAreaStart = new Point(cfg.ColumnsRange.Column, cfg.RowsRange.Row);

            var colAreaSize = new Size(cfg.ColumnsRange.ColumnCount, cfg.ColumnsRange.RowCount);
            var rowAreaSize = new Size(cfg.RowsRange.ColumnCount, cfg.RowsRange.RowCount);

            // plug in header
            CopyHeader(cfg, targetSheet, colAreaSize, rowAreaSize, ref outputTopLeft);

            // Handle hierarchies
            var memberColSize = new Size(rowAreaSize.Width, colAreaSize.Height);
            var hiersRect = new Rectangle(colAreaStart, memberColSize);
            Point currentOutputPoint = outputTopLeft;
            var outputHierarchiesRect = new Rectangle(currentOutputPoint, memberColSize);

            CopyToTargetSheet(hiersRect, outputHierarchiesRect);

            // Handle columns
            Point outputColMemPoint = new Point(currentOutputPoint.X + rowAreaSize.Width, currentOutputPoint.Y);
            Rectangle outputColMemRect = new Rectangle(outputColMemPoint, colAreaSize);

            CopyRangeToTargetSheet(cfg.ColumnsRange, outputColMemRect,
                              skipBlanks: false);

            // Handle rows
            Point outputRowMemPoint = new Point(currentOutputPoint.X, currentOutputPoint.Y + colAreaSize.Height);
            Rectangle outputRowMemRect = new Rectangle(outputRowMemPoint, rowAreaSize);

            CopyRangeToTargetSheet(cfg.RowsRange, outputRowMemRect,
                              skipBlanks: false);

            // Copy the data
            var dataArea = new Size(colAreaSize.Width, rowAreaSize.Height);
            var inputDataRect = new Rectangle(rowAreaStart, dataArea);
            var outputDataPoint = new Point(currentOutputPoint.X + rowAreaSize.Width, currentOutputPoint.Y + colAreaSize.Height);
            var outputDataRect = new Rectangle(outputDataPoint, dataArea);
            // This rectangle runs from the output start to the bottom-right of the data. It spans
            // the hierarchies, members and data, but not the header or footer.
            var sheetAreaRect = new Rectangle(currentOutputPoint.X, currentOutputPoint.Y, outputDataRect.Right - currentOutputPoint.X, outputDataRect.Bottom - currentOutputPoint.Y);
            cfg.TargetInfo.OutputDataArea = outputDataRect;

            // The template data cells, including their formulae, are copied first to supply
            // formats and layout. Serialise then overwrites the values.
            CopyToTargetSheet(inputDataRect, outputDataRect);

            // Serialise the data overwriting existing values
            SerialiseData(cfg, inputDataRect, targetSheet, outputColMemRect, outputRowMemRect, outputDataRect);

            // Copy only those formulae that didn't get overridden by the serialise.
            CopyToTargetSheet(inputDataRect, outputDataRect, PasteType.FormulasAndNumberFormats, skipBlanks: true);

            // plug in footer
            outputTopLeft.Offset(0, sheetAreaRect.Height);
            CopyFooter(cfg, targetSheet, colAreaSize, rowAreaSize, ref outputTopLeft);

            SetVisibility(cfg, targetSheet, sheetAreaRect, out HashSet<int> hiddenColumns, out HashSet<int> hiddenRows);

            // autofit option
            bool autofitColumns = GetInputVar(InputVariables_AutofitColumns, cfg, InputVariables_AutofitColumns_Default);

            // There seemd to be a real problem with AutoFitColumns and hidden columns.
            // It seems to have an error in its calculation.
            // workaround is autofit individually on non-hidden columns
            if (autofitColumns)
            {
                if (hiddenColumns.Any())
                {
                    // Columns are autofitted one by one over the whole member and data width,
                    // skipping hidden ones. Hidden columns can distort the result when they are
                    // fitted as a single block.
                    var allColumns = Enumerable.Range(currentOutputPoint.X, rowAreaSize.Width + colAreaSize.Width);
                    int[] unhidColumns = allColumns.Where(colIdx => !hiddenColumns.Contains(colIdx)).ToArray();
                    targetSheet.AutoFitColumns(unhidColumns);
                }
                else
                {
                    // The whole block is fitted in one call, starting at the output start column,
                    // covering the row-member width plus the column-member width.
                    targetSheet.AutoFitColumns(currentOutputPoint.X, rowAreaSize.Width + colAreaSize.Width);
                }
            }
            else
            {
                // Template widths are copied only when autofit is off. Row-member widths and row
                // heights are copied in both cases.
                CopyColumnsWidths(cfg.ColumnsRange.Area, outputColMemRect);
                CopyColumnsWidths(inputDataRect, outputDataRect);
            }

            CopyColumnsWidths(cfg.RowsRange.Area, outputRowMemRect);
            CopyRowsHeights(inputDataRect, outputDataRect);
            OnAfterCreateOutputSheet(templateSheet, targetSheet);

            void CopyColumnsWidths(Rectangle templateRect, Rectangle targetRect)
            {
                for (int c = 0; c < templateRect.Width; c++)
                {
                    // copy range columns across
                    if (!hiddenColumns.Contains(targetRect.X + c))
                    {
                        var templColumn = templateSheet.Cells[0, templateRect.X + c].EntireColumn;
                        var targColumn = targetSheet.Cells[0, targetRect.X + c].EntireColumn;
                        CopyColumnWidth(templColumn, targColumn);
                    }
                }
            }
                       
            void CopyRowsHeights(Rectangle templateRect, Rectangle targetRect)
            {
                for (int r = 0; r < templateRect.Height; r++)
                {
                    // copy range rows across
                    if (!hiddenRows.Contains(targetRect.Y + r))
                    {
                        var templRow = templateSheet.Cells[templateRect.Y + r, 0].EntireRow;
                        var targRow = targetSheet.Cells[targetRect.Y + r, 0].EntireRow;
                        CopyRowHeight(templRow, targRow);
                    }
                }
            }

            void CopyToTargetSheet(Rectangle templateRect, Rectangle targetRect,
                                   PasteType pasteType = default, // all
                                   PasteOperation pasteOp = default,
                                   bool skipBlanks = false)
            {
                var rng = templateSheet.Cells[templateRect];
                CopyRangeToTargetSheet(rng, targetRect, pasteType,  pasteOp, skipBlanks);
            }

            void CopyRangeToTargetSheet(Range templateRng, Rectangle targetRect,
                                   PasteType pasteType = default, // all
                                   PasteOperation pasteOp = default,
                                   bool skipBlanks = false)
            {
                var targetRng = targetSheet.Cells[targetRect];
                templateRng.Copy(targetRng, pasteType, pasteOp, skipBlanks);
            }
        }

        /// <summary>
        /// Override as needed.
        /// </summary>
        protected virtual void CopyColumnWidth(Range templateColumn, Range targetColumn)
            => targetColumn.ColumnWidth = templateColumn.ColumnWidth;

        /// <summary>
        /// Override as needed.
        /// </summary>
        protected virtual void CopyRowHeight(Range templateRow, Range targetRow)
            => targetRow.RowHeight = templateRow.RowHeight;

        /// <summary>
        /// Override as needed.
        /// </summary>
        protected virtual void OnAfterCreateOutputSheet(Worksheet templateSheet, Worksheet targetSheet)
        {
        }

        /// <summary>
        /// Insert report header into outputSheet as determined by settings in srcSheet.
        /// </summary>
        private void CopyHeader(SheetConfig cfg, Worksheet targetSheet, Size colAreaSize, Size rowAreaSize, ref Point currentOutputPoint)
            => CopyHeaderOrFooter(cfg, targetSheet, colAreaSize, rowAreaSize, ref currentOutputPoint, InputRange_SheetHeader);

        /// <summary>
        /// Insert report footer into outputSheet as determined by settings in srcSheet.
        /// </summary>
        private void CopyFooter(SheetConfig cfg, Worksheet targetSheet, Size colAreaSize, Size rowAreaSize, ref Point currentOutputPoint)
            => CopyHeaderOrFooter(cfg, targetSheet, colAreaSize, rowAreaSize, ref currentOutputPoint, InputRange_SheetFooter);

        /// <summary>
        /// Insert report header or footer into outputSheet as determined by settings in srcSheet.
        /// </summary>
        private void CopyHeaderOrFooter(SheetConfig cfg, Worksheet targetSheet, Size colAreaSize, Size rowAreaSize, ref Point currentOutputPoint, string areaName)
        {
            Range headerRng = GetConfigRange(areaName, cfg);
            if (headerRng != null)
            {
                Worksheet templateSheet = headerRng.Worksheet;
                // The exported width is fixed to the row-member width plus the column-member
                // width, whatever the width of the named range.
                Range exportRangeRow = templateSheet.Cells[headerRng.Row, headerRng.Column,
                                                            headerRng.Row + headerRng.RowCount - 1, headerRng.Column + rowAreaSize.Width + colAreaSize.Width - 1];

                Point outputRowPoint = currentOutputPoint;
                Size outputRowSize = new Size(exportRangeRow.ColumnCount, exportRangeRow.RowCount);
                Range outputRow = targetSheet.Cells[outputRowPoint, outputRowSize];
                exportRangeRow.Copy(outputRow, PasteType.Values);

                // formats must follow values to avoid the AllAlignments problem:
                // https://www.gemboxsoftware.com/spreadsheet/examples/85
                exportRangeRow.Copy(outputRow, PasteType.Formats);

                // copy row sizes
                var exportRect = exportRangeRow.Area;
                var outputRect = outputRow.Area;
                for (int r = 0; r < exportRect.Height; r++)
                {
                    var templRow = templateSheet.Cells[exportRect.Y + r, 0].EntireRow;
                    var targRow = targetSheet.Cells[outputRect.Y + r, 0].EntireRow;
                    CopyRowHeight(templRow, targRow);
                }

                // global copy for all members and data areas
                currentOutputPoint.Offset(0, exportRangeRow.RowCount);
            }
        }

        private void SetVisibility(SheetConfig cfg, Worksheet targetSheet, Rectangle outputMembersAndDataRect, out HashSet<int> hiddenColumns, out HashSet<int> hiddenRows)
        {
            // The visible range wins when both exist. Hidden flags are inverted so that true
            // always means shown. A missing range returns null, which leaves everything visible.
            bool[] GetVisSettings(string visName, string hidName, Axes axis)
            {
                bool[] visAttr = GetAreaSettings(visName, cfg, axis, defaultVal: true);
                if (visAttr == null)
                {
                    bool[] hiddAttr = GetAreaSettings(hidName, cfg, axis, defaultVal: false);
                    if (hiddAttr != null)
                    {
                        for (int i = 0; i < hiddAttr.Length; i++)
                        {
                            hiddAttr[i] = !hiddAttr[i];
                        }
                    }

                    return hiddAttr;
                }

                return visAttr;
            }

            // Set column visibility from col vis.
            hiddenColumns = new HashSet<int>();
            hiddenRows = new HashSet<int>();
            bool[] colVis = GetVisSettings(InputRange_ColumnVisible, InputRange_ColumnHidden, Axes.Columns);
            if (colVis != null)
            {
                for (int i = 0; i < colVis.Length; i++)
                {
                    if (!colVis[i])
                    {
                        // Index i counts from the left edge of the members-and-data block. This
                        // matches the strip built by GetAreaSettingsRange with includeMembers set.
                        int outputCol = outputMembersAndDataRect.X + i;
                        targetSheet.Cells[0, outputCol].EntireColumn.Hidden = true;
                        hiddenColumns.Add(outputCol);
                    }
                }
            }

            // Set row visibility from row vis.
            bool[] rowVis = GetVisSettings(InputRange_RowVisible, InputRange_RowHidden, Axes.Rows);
            if (rowVis != null)
            {
                for (int i = 0; i < rowVis.Length; i++)
                {
                    if (!rowVis[i])
                    {
                        var outputRow = outputMembersAndDataRect.Y + i;
                        targetSheet.Cells[outputRow, 0].EntireRow.Hidden = true;
                        hiddenRows.Add(outputRow);
                    }
                }
            }
        }

        /// <summary>
        /// Serialise data ignoring suppress blanks setting of template.
        /// </summary>
        private void SerialiseData(SheetConfig cfg, Rectangle inputDataRect, Worksheet targetSheet, Rectangle outputColsArea, Rectangle outputRowsArea, Rectangle outputDataRect)
        {
            // Treat each sheet a separate report, if there are multiple tables with data
            var freestyleRep = new FreestyleReport();
            freestyleRep.Connection = cfg.Connection;

            string nullReplacement = GetInputVar(InputVariables_NullReplacement, cfg, InputVariables_NullReplacement_Default);
            freestyleRep.NullReplacement = nullReplacement;

            string invalidMemberReplacement = GetInputVar(InputVariables_InvalidMemberReplacement, cfg, InputVariables_InvalidMemberReplacement_Default);
            freestyleRep.InvalidMemberReplacement = invalidMemberReplacement;

            freestyleRep.MemberMode = GetInputEnum(InputVariables_MemberMode, cfg, InputVariables_MemberMode_Default);
            freestyleRep.WarnOnInvalidMembers = GetInputVar(InputVariables_WarnOnInvalidMembers, cfg, InputVariables_WarnOnInvalidMembers_Default);
            freestyleRep.BlankHandling = GetInputEnum(InputVariables_BlankHandling, cfg, InputVariables_BlankHandling_Default);

            freestyleRep.IndentMembers = false;

            // For columns
            freestyleRep.Columns.SuppressNullsOnRefresh = GetInputVar(InputVariables_ColumnsSuppressNullsOnRefresh, cfg, InputVariables_ColumnsSuppressNullsOnRefresh_Default);
            freestyleRep.Columns.SuppressZerosOnRefresh = GetInputVar(InputVariables_ColumnsSuppressZerosOnRefresh, cfg, InputVariables_ColumnsSuppressZerosOnRefresh_Default);
            freestyleRep.Columns.MaxBlanksAllowedBeforeBreak = GetInputVar(InputVariables_ColumnsMaxBlanksAllowedBeforeBreak, cfg, InputVariables_ColumnsMaxBlanksAllowedBeforeBreak_Default);

            // For rows
            freestyleRep.Rows.SuppressNullsOnRefresh = GetInputVar(InputVariables_RowsSuppressNullsOnRefresh, cfg, InputVariables_RowsSuppressNullsOnRefresh_Default);
            freestyleRep.Rows.SuppressZerosOnRefresh = GetInputVar(InputVariables_RowsSuppressZerosOnRefresh, cfg, InputVariables_RowsSuppressZerosOnRefresh_Default);
            freestyleRep.Rows.MaxBlanksAllowedBeforeBreak = GetInputVar(InputVariables_RowsMaxBlanksAllowedBeforeBreak, cfg, InputVariables_RowsMaxBlanksAllowedBeforeBreak_Default);

            if (cfg.FiltersRange != null)
            {
                Worksheet templateSheet = cfg.FiltersRange.Worksheet;
                // The filter area must be two columns wide, as validation requires. The first
                // column holds hierarchies and the second holds members, each one column wide and
                // as tall as the area.
                Point filterLoc = cfg.FiltersRange.Location;
                Size dim = new Size(1, cfg.FiltersRange.RowCount);
                freestyleRep.HeaderHierarchies = templateSheet.Cells[filterLoc, dim];
                filterLoc.Offset(1,0);
                freestyleRep.HeaderMembers = templateSheet.Cells[filterLoc, dim];
            }

            // Columns
            freestyleRep.ColumnHierarchies = cfg.ColumnHierarchiesRange;
            freestyleRep.ColumnMembers = cfg.ColumnsRange;
            int outputColHierCount = (int) freestyleRep.ColumnHierarchies.Count;
            Rectangle outputColMemRect = new Rectangle(outputColsArea.X, outputColsArea.Y, outputColsArea.Width, outputColsArea.Height);
            // When there are more member rows than hierarchies, the extra top rows are treated as
            // labels and skipped. For example, 3 member rows with 2 hierarchies gives a diff of 1,
            // so both the template member range and the output rectangle start one row lower.
            // Validation keeps the diff from going negative.
            int outputColMemCountDiff = outputColMemRect.Height - outputColHierCount;
            if (outputColMemCountDiff > 0)
            {
                outputColMemRect.Offset(0, outputColMemCountDiff);
                outputColMemRect.Height -= outputColMemCountDiff;
                var rng = freestyleRep.ColumnMembers;
                freestyleRep.ColumnMembers = rng.Worksheet.Cells[rng.Row + outputColMemCountDiff, rng.Column,
                                                                  rng.Row + rng.RowCount - 1, rng.Column + rng.ColumnCount - 1];
            }

            // Rows
            freestyleRep.RowHierarchies = cfg.RowHierarchiesRange;
            freestyleRep.RowMembers = cfg.RowsRange;
            int outputRowHierCount = (int)freestyleRep.RowHierarchies.Count;
            Rectangle outputRowMemRect = new Rectangle(outputRowsArea.X, outputRowsArea.Y, outputRowsArea.Width, outputRowsArea.Height);
            // This is the same trim applied to the row axis, using columns. For example, 4 member
            // columns with 1 hierarchy drops the leftmost 3 columns from both ranges.
            int outputRowMemCountDiff = outputRowMemRect.Width - outputRowHierCount;
            if (outputRowMemCountDiff > 0)
            {
                outputRowMemRect.Offset(outputRowMemCountDiff, 0);
                outputRowMemRect.Width -= outputRowMemCountDiff;
                var rng = freestyleRep.RowMembers;
                freestyleRep.RowMembers = rng.Worksheet.Cells[rng.Row, rng.Column + outputRowMemCountDiff,
                                                              rng.Row + rng.RowCount - 1, rng.Column + rng.ColumnCount - 1];
            }

            // Data placement
            var sheet = cfg.SourceWorksheet;
            freestyleRep.DataArea = sheet.Cells[inputDataRect];

            var colSettingsRng = GetTupleSettingsRange(InputRange_ColumnNumberScaling, cfg, Axes.Columns);
            var rowSettingsRng = GetTupleSettingsRange(InputRange_RowNumberScaling, cfg, Axes.Rows);

            var colNumScaling = GetNumberScaling(colSettingsRng);
            var rowNumScaling = GetNumberScaling(rowSettingsRng);

            FreestyleReportSerialiser freeFormSerialiser = CreateFreeFormSerialiser();
            freeFormSerialiser.SerialisationMode = FreestyleReportSerialiser.SerialisationModes.Static | FreestyleReportSerialiser.SerialisationModes.PreserveFormulae;

            // Outputs
            freeFormSerialiser.BeforeSerialiseToSheet += (sender, e) =>
            {
                freestyleRep.ColumnMembers = targetSheet.Cells[outputColMemRect];
                freestyleRep.RowMembers = targetSheet.Cells[outputRowMemRect];
                freestyleRep.DataArea = targetSheet.Cells[outputDataRect];
                e.ColumnMembers = freestyleRep.ColumnMembers;
                e.RowMembers = freestyleRep.RowMembers;
                e.DataArea = freestyleRep.DataArea;
            };

            // Handle updating numbers when we are scaled thousands etc.
            freeFormSerialiser.BeforeInsertData += (sender, e) =>
            {
                var colsAsRows = new HashSet<int>();

                int uBRow = e.Data.GetLowerBound(0);
                int uERow = e.Data.GetUpperBound(0);
                int uBCol = e.Data.GetLowerBound(1);
                int uECol = e.Data.GetUpperBound(1);

                // Column factors run first and record every column they touch, so the row pass
                // below skips those columns and a cell is never scaled twice. With a column factor
                // of 1/1000 and a row factor of 1/1000000, a touched cell gets only the column
                // factor.
                if (colNumScaling != null)
                {
                    // Factor index c is used directly as the data column index, so the first
                    // factor lines up with the lower bound of the array only when that bound is
                    // zero. Factors beyond the upper bound are ignored.
                    for (int c = 0; c < colNumScaling.Length && c <= uECol; c++)
                    {
                        double cnv = colNumScaling[c];
                        // a scaling of 1 usually means no scaling
                        if (cnv != 1)
                        {
                            colsAsRows.Add(c);
                            for (int r = uBRow; r <= uERow; r++)
                            {
                                object val = e.Data[r, c];
                                // Only doubles are scaled. Strings, nulls and error values pass
                                // through unchanged.
                                if (val is double)
                                {
                                    double dVal = (double)val;
                                    e.Data[r, c] = dVal * cnv;
                                }
                            }
                        }
                    }
                }

                // Must come second we need the col numbers to be scaled before applying the row
                // numbers
                if (rowNumScaling != null)
                {
                    // Row factor index r is used directly as the data row index, in the same way
                    // as the column factors above.
                    for (int r = 0; r < rowNumScaling.Length && r <= uERow; r++)
                    {
                        double rnv = rowNumScaling[r];
                        // a scaling of 1 usually means no scaling
                        if (rnv != 1)
                        {
                            for (int c = uBCol; c <= uECol; c++)
                            {
                                // If we have a row range thats 
                                // different from what was in
                                // columns
                                if (!colsAsRows.Contains(c))
                                {
                                    object val = e.Data[r, c];
                                    if (val is double)
                                    {
                                        double dVal = (double)val;
                                        e.Data[r, c] = dVal * rnv;
                                    }
                                }
                            }
                        }
                    }
                }
            };

            // serialise the data
            freeFormSerialiser.Serialise(freestyleRep);
        }

        /// <summary>
        /// Create an array from the member scaling range with 1.0 for missing
        /// values.
        /// </summary>
        private static double[] GetNumberScaling(Range rng)
        {
            if (rng == null)
            {
                return null;
            }

            // Each cell yields exactly one factor, in the order the array is enumerated.
            // Non-numeric cells count as 1.0, so the positions stay aligned with members.
            object[,] vals = (object[,])rng.ValueArray;
            double[] numScaling = new double[vals.Length];
            int c = 0;

            foreach (var val in vals)
            {
                {
                    double sVal = 1.0;
                    if (val is double)
                    {
                        double dVal = (double)val;
                        sVal = dVal;
                    }
                    else
                    {
                        string strVal = val as string;

                        // Only a single letter is recognised. K gives 0.001 and M gives 0.000001.
                        // A longer string, or any other letter, leaves the factor at 1.0.
                        if (!string.IsNullOrEmpty(strVal) && strVal.Length == 1)
                        {
                            switch (char.ToUpper(strVal[0]))
                            {
                                // Thousands
                                case 'K':
                                    sVal = 1 / 1000.0;
                                    break;

                                // Millions
                                case 'M':
                                    sVal = 1 / 1000000.0;
                                    break;

                                // Billions
                                case 'B':
                                    sVal = 1 / 1000000000.0;
                                    break;

                                // Trillions
                                case 'T':
                                    sVal = 1 / 1000000000000.0;
                                    break;
                            }
                        }
                    }

                    numScaling[c] = sVal;
                }

                c++;
            }

            return numScaling;
        }

        private static object GetConfigVar(string name, SheetConfig cfg)
        {
            // Per-sheet table columns take precedence. The name lookup is used only when the
            // setting is absent or null.
            if (cfg.Settings.TryGetValue(name, out object res))
            {
                return res;
            }

            return null;
        }

        private Range GetConfigRange(string name, SheetConfig cfg)
        {
            string range = GetConfigVar(name, cfg) as string;
            // A blank table entry falls back to a defined name equal to the setting key itself.
            string actName = range.IsNullOrEmpty() ? name : range;

            return GetRange(actName, cfg);
        }

        private object GetInputVar(string name, SheetConfig cfg)
        {
            object val = GetConfigVar(name, cfg);
            if (val == null)
            {
                val = GetNameValue(name, cfg);
            }

            return val;
        }

        private int GetInputVar(string name, SheetConfig cfg, int defaultVal)
            => CellValueToInt(GetInputVar(name, cfg), defaultVal);

        private bool GetInputVar(string name, SheetConfig cfg, bool defaultVal)
            => CellValueToBool(GetInputVar(name, cfg), defaultVal);

        private string GetInputVar(string name, SheetConfig cfg, string defaultVal)
            => CellValueToString(GetInputVar(name, cfg), defaultVal);

        private static int CellValueToInt(object val, int defaultVal)
        {
            if (val is double)
            {
                double dVal = (double)val;
                // The double is truncated toward zero, so 2.9 becomes 2. Any non-numeric cell
                // gives the default.
                return (int)dVal;
            }

            return defaultVal;
        }

        private static bool CellValueToBool(object val, bool defaultVal)
        {
            if (val is bool)
            {
                bool bVal = (bool)val;
                return bVal;
            }

            if (val is double)
            {
                double dVal = (double)val;
                // A numeric value is truncated before it is tested, so 0.5 reads as false.
                return (int)dVal != 0;
            }

            string strVal = val as string;
            if (strVal != null)
            {
                // Any string other than "True", compared case-insensitively, reads as false rather
                // than the default.
                return string.Equals(strVal, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }

            return defaultVal;
        }

        private static string CellValueToString(object val, string defaultVal)
        {
            if (val is string)
            {
                string sVal = (string)val;
                return sVal;
            }

            if (val is IFormattable)
            {
                IFormattable fVal = (IFormattable)val;
                // The invariant culture keeps numbers such as 1.5 from turning into "1,5" on other
                // locales.
                return fVal.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            }

            if (val != null)
            {
                return val.ToString();
            }

            return defaultVal;
        }

        private T GetInputEnum<T>(string name, SheetConfig cfg, T defaultVal)
            where T : struct
        {
            string strVal = GetInputVar(name, cfg, (string)null);
            if (!strVal.IsNullOrEmpty())
            {
                // An unrecognised text value is not caught here and goes straight to the caller.
                return Enum.ParseEnum<T>(strVal, true);
            }

            return defaultVal;
        }

        /// <summary>
        /// Get the name range and extract the attribute settings.
        /// </summary>
        private bool[] GetAreaSettings(string name, SheetConfig cfg, Axes axis, bool defaultVal)
            => GetAreaSettings(name, cfg, axis, defaultVal, CellValueToBool);

        private T[] GetAreaSettings<T>(string name, SheetConfig cfg, Axes axis, T defaultVal, Func<object, T, T> convert)
        {
            Range rng = GetAreaSettingsRange(name, cfg, axis);
            if (rng == null)
            {
                return null;
            }

            // Blank or unparseable cells fall back to defaultVal. That is true for visible
            // settings and false for hidden ones.
            return ((object[,])rng.ValueArray).Cast<object>().Select(v => convert(v, defaultVal)).ToArray();
        }

        private Range GetAreaSettingsRange(string name, SheetConfig cfg, Axes axis)
            => GetSettingsRange(name, cfg, axis, includeMembers: true);

        private Range GetTupleSettingsRange(string name, SheetConfig cfg, Axes axis)
            => GetSettingsRange(name, cfg, axis, includeMembers: false);

        private Range GetSettingsRange(string name, SheetConfig cfg, Axes axis, bool includeMembers)
        {
            Range areaSettings = GetConfigRange(name, cfg);
            if (areaSettings == null)
            {
                return null;
            }

            // Only one coordinate is taken from the settings range. For columns the row is taken
            // from the settings and the span from the members. For rows the column is taken from
            // the settings and the span from the members.
            var areaSetTopLeft = areaSettings.Location;
            if (axis == Axes.Columns)
            {
                var memTopLeft = cfg.ColumnsRange.Location;
                var s = cfg.ColumnsRange.ColumnCount;

                // Area settings also cover the row-member columns to the left, so they line up
                // with the full output width. For example, 3 row-member columns plus 5 column
                // members gives a strip 8 cells wide.
                if (includeMembers)
                {
                    // Add this hierarchies
                    int offset = cfg.RowsRange.ColumnCount;
                    memTopLeft.Offset(-offset, 0);
                    s += offset;
                }

                // The strip is always on the source worksheet, even when the settings name lives
                // elsewhere, because only its row index is used.
                var resultRect = new Rectangle(memTopLeft.X, areaSetTopLeft.Y, s, 1);
                return cfg.SourceWorksheet.Cells[resultRect];
            }

            var rowMemTopLeft = cfg.RowsRange.Location;
            int rowDim = cfg.RowsRange.RowCount;
            // The strip is extended upward by the column-member height, so row settings cover the
            // column-member header rows as well as the data rows.
            if (includeMembers)
            {
                // Add this hierarchies
                int offset = cfg.ColumnsRange.RowCount;
                rowMemTopLeft.Offset(0, -offset);
                rowDim += offset;
            }

            var resultRowRect = new Rectangle(areaSetTopLeft.X, rowMemTopLeft.Y, 1, rowDim);
            return cfg.RowsRange.Worksheet.Cells[resultRowRect];
        }

        /// <summary>
        /// Read Map configuration on the template sheet and populate our variables accordingly.
        /// </summary>
        private IEnumerable<SheetConfig> ReadSheetsConfig()
        {
            // Read range on template sheet
            var name = GetName(SheetsConfigName);
            if (name == null) throw new InvalidOperationException("Cannot find name SheetsConfig.");
            if (name.RefersToRange == null) throw new InvalidOperationException("Cannot find range for SheetsConfig.");

            // Can produce worksheets from formulae, so ensure we don't read massive range.
            var configRange = name.RefersToRange.Intersect(name.RefersToRange.Worksheet.UsedRange);

            var sheetNamesTable = new RangeTable { Range = configRange };
            var handler = new RowsetReader();
            DataEngine.ExecuteQueryReader(sheetNamesTable, handler);
            var rowset = handler.Rowset;

            // Headers are matched against captions ignoring case. Only these three columns are
            // required.
            int sheetNameIndex = rowset.Columns.FindIndex(c => string.Equals(c.Caption, SheetConfig_Name, StringComparison.OrdinalIgnoreCase));
            int colIndex = rowset.Columns.FindIndex(c => string.Equals(c.Caption, SheetConfig_Columns, StringComparison.OrdinalIgnoreCase));
            int rowIndex = rowset.Columns.FindIndex(c => string.Equals(c.Caption, SheetConfig_Rows, StringComparison.OrdinalIgnoreCase));

            if (sheetNameIndex == -1)
                throw new InvalidOperationException($"Must have a column for {SheetConfig_Name}");
            if (colIndex == -1)
                throw new InvalidOperationException($"Must have a column for {SheetConfig_Columns}");
            if (rowIndex == -1)
                throw new InvalidOperationException($"Must have a column for {SheetConfig_Rows}");

            var currentPoint = name.RefersToRange.Location;
            // The row counter starts below the header and is advanced on every row, including
            // skipped ones. This keeps the warning's row number accurate.
            currentPoint.Offset(0, 1);

            // Use the column value as the template sheet, and generate it 
            // for each other column on the child sheet.
            // We add additional one to skip the header.
            foreach (object[] rowVals in rowset.Data)
            {
                string sheetName = rowVals[sheetNameIndex]?.ToString(); 
                string colRange = rowVals[colIndex]?.ToString(); 
                string rowRange = rowVals[rowIndex]?.ToString();

                // A row missing the sheet name, columns or rows is skipped rather than failing the
                // run.
                if (sheetName.IsNullOrEmpty() || colRange.IsNullOrEmpty() || rowRange.IsNullOrEmpty())
                {
                    Logger.Warning("ReadSheetsConfig skipped blank row {row}", currentPoint.Y + 1);
                    currentPoint.Offset(0, 1);
                    continue;
                }

                Dictionary<string, object> settings;
                    
                try
                {
                    // Names for each column, may or may not be there
                    settings = rowset.Columns.Zip(rowVals, (col, val) => (col.FieldName, val))
                        .Where(p => !p.FieldName.IsNullOrEmpty())
                        .ToDictionary(p => p.FieldName, p => p.val, StringComparer.OrdinalIgnoreCase);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error getting config settings.");
                    settings = new Dictionary<string, object>();
                }

                yield return new SheetConfig
                {
                    Settings = settings,
                    SheetName = sheetName,
                    ColumnsName = colRange,
                    RowsName = rowRange,
                };

                // We are reading downwards
                currentPoint.Offset(0, 1);
            }
        }

        /// <summary>
        /// Resolve names from SheetConfig.
        /// </summary>
        private void ResolveConfig(SheetConfig config)
        {
            // Get the ranges with horizontal headers
            config.ColumnsRange = GetRange(config.ColumnsName);
            config.RowsRange    = GetRange(config.RowsName);

            // Even if optional they throw.
            config.ColumnHierarchiesRange = GetConfigRange(SheetConfig_ColumnHiers, config);
            config.RowHierarchiesRange    = GetConfigRange(SheetConfig_RowHiers, config);

            config.FiltersRange = GetConfigRange(SheetConfig_Filters, config);

            // Doesn't matter if this doesn't exist it defaults to the first connection;
            int connId = GetInputVar(SheetConfig_ConnId, config, TemplateBook.Connections.FirstOrDefault()?.Id ?? 0);
            // When the requested connection is absent, the first connection is used instead, and
            // the warning below reports the substitution.
            config.Connection = TemplateBook.Connections[connId] ?? TemplateBook.Connections.FirstOrDefault();
            if ((config.Connection != null) && (config.Connection.Id != connId))
            {
                // Warn and use the first one defined.
                Logger.Warning("Could not find connection {requestedConnId} using {actualConnId} instead",
                                           connId, config.Connection.Id);
            }
        }

        private object GetNameValue(string name, SheetConfig cfg)
        {
            var n = GetName(name, cfg);
            if (n != null)
            {
                if (n.RefersToRange != null)
                {
                    return n.RefersToRange.Value;
                }
                else
                {
                    var str = n.RefersTo;
                    object val = str;

                    if (str != null)
                    {
                        try
                        {
                            // A constant name is evaluated as an expression on the source sheet.
                            // If evaluation fails, the raw RefersTo text is returned.
                            val = cfg.SourceWorksheet.EvaluateValue(str.TrimStart('='));
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "Error evaluating name {name}.", name);
                        }
                    }

                    return val;
                }
            }
            else return null;
        }

        /// <summary>
        /// Find a name scoped to the config sheet, falling back to the workbook.
        /// </summary>
        private IName GetName(string name, SheetConfig cfg)
        {
            if (name == null)
            {
                return null;
            }

            var scopedName = GetName(cfg.SourceWorksheet.Names, name, TalmeVio.Model.Name.Scopes.Worksheet);
            return scopedName ?? GetName(name);
        }

        /// <summary>
        /// Find a workbook scoped name.
        /// </summary>
        private IName GetName(string name)
        {
            if (name == null)
            {
                return null;
            }

            return GetName(TemplateBook.Names, name, TalmeVio.Model.Name.Scopes.Workbook);
        }
        private static IName GetName(INameCollection names, string name, TalmeVio.Model.Name.Scopes scope)
        {
            // Try ordinal match first, if no result, try case insensitive.
            // .Name only gets the scoped part
            IName nameRange = names[name] ?? names.FirstOrDefault(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // For worksheet scope, the result of the lookup above is always replaced by a match on
            // the "!name" suffix, so a sheet-scoped name is found only in that form.
            if (scope == TalmeVio.Model.Name.Scopes.Worksheet)
            {
                // The sheet can no longer be assessed by the .Name property
                nameRange = names.FirstOrDefault(n => n.Name.EndsWith("!" + name, StringComparison.OrdinalIgnoreCase));
            }

            return nameRange;
        }

        private Range GetRange(string name, SheetConfig cfg)
            => GetName(name, cfg)?.RefersToRange;

        private Range GetRange(string name)
            => GetName(name)?.RefersToRange;

        /// <summary>
        /// Validate the configuration.
        /// </summary>
        private void ValidateConfig(SheetConfig config)
        {
            if (config.Connection == null)
            {
                throw new InvalidOperationException("Can't find ConnectionID for " + config.SheetName + ".");
            }

            if (config.ColumnsRange == null)
            {
                throw new InvalidOperationException("Can't find ColumnMembers \"" + config.ColumnsName + "\" for " + config.SheetName + ".");
            }

            if (config.RowsRange == null)
            {
                throw new InvalidOperationException("Can't find RowMembers \"" + config.RowsName + "\" for " + config.SheetName + ".");
            }

            if (config.ColumnHierarchiesRange == null)
            {
                throw new InvalidOperationException("Can't find ColumnHierarchies for " + config.SheetName + ".");
            }

            if (config.RowHierarchiesRange == null)
            {
                throw new InvalidOperationException("Can't find RowHierarchies for " + config.SheetName + ".");
            }

            // The sheet names are compared, because the data area is taken from the source
            // worksheet using both ranges' coordinates.
            if (config.ColumnsRange.Worksheet.Name != config.RowsRange.Worksheet.Name)
            {
                throw new InvalidOperationException("Config column and row areas must be on the same sheet for " + config.SheetName);
            }

            // These checks guarantee that the trim differences in SerialiseData are never
            // negative.
            if (config.ColumnHierarchiesRange.Count > config.ColumnsRange.RowCount)
            {
                throw new InvalidOperationException("More hierachies than members on columns for " + config.SheetName);
            }

            if (config.RowHierarchiesRange.Count > config.RowsRange.ColumnCount)
            {
                throw new InvalidOperationException("More hierachies than members on rows for " + config.SheetName);
            }

            if (config.FiltersRange != null && config.FiltersRange.ColumnCount != 2)
            {
                throw new InvalidOperationException("Config filters area must have 2 columns for " + config.SheetName);
            }

            if (!SpreadsheetCommon.SheetNameIsValid(config.SheetName))
            {
                throw new InvalidOperationException("Sheet name is not valid for " + config.SheetName);
            }
        }

        private FreestyleReportSerialiser CreateFreeFormSerialiser()
        {
            return ServiceProvider.Current.GetInstance<FreestyleReportSerialiser>(new ServiceProvider.TypedParameter(typeof(DataEngine), DataEngine));
        }

        private void PostCalculateOutputSheet(SheetConfig cfg)
        {
            if (GetInputVar(InputVariables_ReplaceFormulaeWithValues, cfg, InputVariables_ReplaceFormulaeWithValues_Default))
            {
                // Copy to itself to replace values
                Range output = cfg.TargetInfo.Worksheet.Cells[cfg.TargetInfo.OutputDataArea];
                // Copying the data area onto itself as values freezes formulae. Only the data area
                // is affected, not the header, footer or members.
                output.Copy(output, PasteType.Values);
            }
        }

        /// <summary>
        /// The current timestamp formula that is used to mark this run
        /// </summary>
        private string NowFormula;
    }
}
