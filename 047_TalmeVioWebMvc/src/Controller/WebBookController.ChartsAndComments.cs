/*
 * Implements the chart, axis-ranking, query-table, cell-comment and cube-comment operations of the
 * web workbook controller. Most public entry points follow one pattern: create a named Action, add
 * a Command whose do and undo delegates capture the new and old state when the command is built,
 * then hand it to ExecuteAndAddAction. The Exec methods do the actual change and look the chart up
 * again by sheet name and index on every run. A grid chart is kept as three linked parts that
 * share one name: a GridChart on the grid, a WebChart on the sheet and a chart shape on the
 * SpreadsheetGear worksheet. Cube-comment operations are not undoable; they resolve a connection,
 * grid or cell, write to the repository, then refresh dependants through CommentChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.DataVisualization.Charting;
using System.Drawing;

using SpreadsheetGear;

using TalmeVio;

using TalmeVio.Data;
using TalmeVio.Web.Core;
using TalmeVio.View;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.CubeComments;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Model.CubeComments;

namespace TalmeVio.Web.Mvc.Controller
{
    using Model = TalmeVio.Model;
    using Action = TalmeVio.Controller.Action;
    using Grid = TalmeVio.Model.Grid;
    using Axis = TalmeVio.Data.ReportDefinition.Axis;
    using SeriesChartType = System.Web.UI.DataVisualization.Charting.SeriesChartType;
    using Series = System.Web.UI.DataVisualization.Charting.Series;
    using Color = System.Drawing.Color;
    using QueryTable = TalmeVio.Web.Mvc.Model.QueryTable;
    using Attachment = TalmeVio.Web.Mvc.Model.CubeComments.Attachment;
    using CommentFrame = TalmeVio.Model.CommentFrame;

    public partial class WebBookController : UndoableController, IWebBookController
    {
        #region Data Delagates Can Be Undone
        /// <summary>
        /// Removes the three linked parts of a chart: the grid link (skipped when grid is null),
        /// the sheet's WebChart, and the worksheet shape looked up by the chart's name, so the
        /// shape must carry exactly chart.Name.
        /// </summary>
        private void DeleteChartExec(WebSheet sheet, Grid grid, GridChart gridchart, WebChart chart)
        {
            grid?.Charts.Remove(gridchart);
            sheet.Charts.Remove(chart);
            sheet.Worksheet.Shapes[chart.Name].Delete();
        }

        /// <summary>
        /// Restores the parts in the opposite order to DeleteChartExec. The shape is placed at 0,0
        /// with a fixed 100 by 100 size, not the chart's Width and Height; only its name links it
        /// to the chart.
        /// </summary>
        private void InsertChartExec(WebSheet sheet, Grid grid, GridChart gridchart, WebChart chart)
        {
            sheet.Charts.Add(chart);
            grid?.Charts.Add(gridchart);
            sheet.Worksheet.Shapes.AddChart(0, 0, 100, 100).Name = chart.Name;
        }
        #endregion

        #region Chart Actions
        /// <summary>
        /// Public entry point: one action holding a single command, executed and recorded for undo.
        /// </summary>
        public void ChartToggle3D(string SheetName, int Index)
        {
            const string actionName = "Toggle 3D";
            Action a = CreateAction(actionName);
            ToggleChart3D(SheetName, Index, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Reads the flag once, when the command is built, so both directions are fixed values
        /// rather than toggles. If IsChart3D is false, do sets true and undo sets false, and a redo
        /// after undo sets true again instead of flipping twice.
        /// </summary>
        private void ToggleChart3D(string SheetName, int Index, Action action)
        {
            WebChart chart = Book.WebSheets[SheetName].Charts[Index];
            bool oldIs3D = chart.IsChart3D;
            bool newIs3D = !oldIs3D;

            Command c = new Command(
                delegate
                {
                    ToggleChart3DExec(SheetName, Index, newIs3D);
                },
                delegate
                {
                    ToggleChart3DExec(SheetName, Index, oldIs3D);
                }
            );
            action.Commands.Add(c);
        }

        /// <summary>
        /// Resolves the chart by sheet and index on every run, so undo and redo act on whatever
        /// chart is at that index at the time. Unlike the label and legend setters, it does not
        /// call GridChartChanged.
        /// </summary>
        private void ToggleChart3DExec(string SheetName, int Index, bool Is3D)
        {
            WebChart chart = Book.WebSheets[SheetName].Charts[Index];
            chart.IsChart3D = Is3D;
        }

        public void ChartToggleValueLabels(string SheetName, int Index)
        {
            const string actionName = "Toggle Labels";
            Action a = CreateAction(actionName);
            ToggleChartValueLabels(SheetName, Index, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Same fixed-value pattern as ToggleChart3D: the current ShowLabelAsValue is captured and
        /// its negation becomes the do value.
        /// </summary>
        private void ToggleChartValueLabels(string SheetName, int Index, Action action)
        {
            WebChart chart = Book.WebSheets[SheetName].Charts[Index];
            bool oldShowLabels = chart.ShowLabelAsValue;
            bool newShowLabels = !oldShowLabels;

            Command c = new Command(
                delegate
                {
                    ToggleChartValueLabelsExec(SheetName, Index, newShowLabels);
                },
                delegate
                {
                    ToggleChartValueLabelsExec(SheetName, Index, oldShowLabels);
                }
            );
            action.Commands.Add(c);
        }

        /// <summary>
        /// Passes the chart to GridChartChanged after the flag is set, so that step sees the new
        /// value.
        /// </summary>
        private void ToggleChartValueLabelsExec(string SheetName, int Index, bool ShowLabels)
        {
            WebSheet sheet = Book.WebSheets[SheetName];
            WebChart chart = sheet.Charts[Index];
            chart.ShowLabelAsValue = ShowLabels;
            GridChartChanged(chart);
        }

        public void ChartShowAll(string SheetName)
        {
            const string actionName = "Show Charts";

            Action a = CreateAction(actionName);
            ShowAllCharts(SheetName, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Takes a per-position snapshot of visibility before any change, so undo restores each
        /// chart's own state rather than hiding all of them. For charts [visible, hidden, hidden],
        /// do shows all three and undo returns them to [visible, hidden, hidden].
        /// </summary>
        private void ShowAllCharts(string SheetName, Action action)
        {
            WebSheet sheet = Book.WebSheets[SheetName];

            bool[] Visible = new bool[sheet.Charts.Count];
            for (int i = 0; i < sheet.Charts.Count; i++)
                Visible[i] = sheet.Charts[i].Visible;

            Command c = new Command(
                delegate
                {
                    ShowAllChartsExec(SheetName);
                },
                delegate
                {
                    ShowChartsExec(SheetName, Visible);
                }
            );

            action.Commands.Add(c);
        }

        private void ShowAllChartsExec(string SheetName)
        {
            WebSheet sheet = Book.WebSheets[SheetName];
            foreach (var chart in sheet.Charts)
                chart.Visible = true;
        }

        /// <summary>
        /// The loop stops at the shorter of the snapshot and the current chart list, so charts
        /// added since the snapshot keep their current visibility and removed ones cause no
        /// out-of-range access.
        /// </summary>
        private void ShowChartsExec(string SheetName, bool[] Visible)
        {
            WebSheet sheet = Book.WebSheets[SheetName];
            for (int i = 0; i < Visible.Length && i < sheet.Charts.Count; i++)
                sheet.Charts[i].Visible = Visible[i];
        }

        public void ChartChangeType(string SheetName, int Index, SeriesChartType Type)
        {
            const string actionName = "Change Chart Type";
            Action a = CreateAction(actionName);
            ChangeChartType(SheetName, Index, Type, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// The old type is nullable; null means no custom type and is treated as Auto by
        /// ConvertChartType. Undo passes that null straight back.
        /// </summary>
        private void ChangeChartType(string SheetName, int Index, SeriesChartType Type, Action action)
        {
            WebChart chart = Book.WebSheets[SheetName].Charts[Index];
            SeriesChartType? oldType = chart.CustomChartType;
            Command c = new Command(
                delegate
                {
                    ChangeChartTypeExec(SheetName, Index, Type);
                },
                delegate
                {
                    ChangeChartTypeExec(SheetName, Index, oldType);
                }
            );
            action.Commands.Add(c);
        }

        /// <summary>
        /// Reads the previous type before overwriting it so SetupChartTemplateSeries can compare
        /// whether the old and new types are line types.
        /// </summary>
        private void ChangeChartTypeExec(string SheetName, int Index, SeriesChartType? Type)
        {
            WebSheet sheet = Book.WebSheets[SheetName];
            WebChart chart = sheet.Charts[Index];
            SeriesChartType? oldType = chart.CustomChartType;
            chart.CustomChartType = Type;
            SetupChartTemplateSeries(chart, oldType);
            GridChartChanged(chart);
        }

        public void ChartChangeLegendType(string SheetName, int Index, WebChart.LegendTypes LegendType)
        {
            const string actionName = "Change Legend";
            Action a = CreateAction(actionName);
            ChangeChartLegendType(SheetName, Index, LegendType, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Captures the current legend type when the command is built; undo writes it back through
        /// the same Exec method.
        /// </summary>
        private void ChangeChartLegendType(string SheetName, int Index, WebChart.LegendTypes LegendType, Action action)
        {
            WebChart chart = Book.WebSheets[SheetName].Charts[Index];
            WebChart.LegendTypes oldLegendType = chart.LegendType;

            Command c = new Command(
                delegate
                {
                    ChangeChartLegendTypeExec(SheetName, Index, LegendType);
                },
                delegate
                {
                    ChangeChartLegendTypeExec(SheetName, Index, oldLegendType);
                }
            );
            action.Commands.Add(c);
        }

        /// <summary>
        /// Sets the legend type, then passes the chart to GridChartChanged, the same order
        /// ChangeChartTypeExec uses.
        /// </summary>
        private void ChangeChartLegendTypeExec(string SheetName, int Index, WebChart.LegendTypes LegendType)
        {
            WebSheet sheet = Book.WebSheets[SheetName];
            WebChart chart = sheet.Charts[Index];
            chart.LegendType = LegendType;
            GridChartChanged(chart);
        }
        #endregion

        #region Creating and Removing a Grid-based Chart
        /// <summary>
        /// Creates a new ad hoc grid chart and wires its three parts together under one name: the
        /// GridChart is added to the grid, the WebChart and a worksheet shape of the chart's size
        /// are added to the sheet. A fresh GUID makes each name unique, so a grid can hold several
        /// charts and a redo produces a differently named chart.
        /// </summary>
        private void CreateGridChart(
            Model.Grid grd,
            out GridChart wgc,
            out WebChart chart)
        {
            Guid guid = Guid.NewGuid();

            WebSheet webSheet = (WebSheet)Book.GetSheetForGrid(grd);
            // For sheet "Sheet1" and the first grid on it, the name is "Sheet1:Grid0:Chart"
            // followed by the GUID text. IndexOf gives -1 when the grid is not in the sheet's
            // list.
            string chartName = webSheet.Name + ":Grid" + webSheet.Grids.IndexOf(grd) + ":Chart" + guid.ToString();
            wgc = new GridChart(chartName);
            grd.Charts.Add(wgc);

            chart = new WebChart();
            chart.Origin = WebChart.Origins.AdhocGridChart;
            chart.Name = chartName;

            // Required size.
            chart.Width = 450f;
            chart.Height = 225f;
            // Recomputed after width and height are set so the bounding rectangle reflects the 450
            // by 225 size.
            chart.UpdateBoundingRectangle();

            // Add the chart shape - this is needed by the web client so it can preserve the shapes name and know that
            // it contains a GridChart
            webSheet.Worksheet.Shapes.AddChart(0, 0, chart.Width, chart.Height).Name = chartName;

            // Add the chart container.
            webSheet.Charts.Add(chart);
            chart.Visible = true;

            // The one-argument overload always rebuilds the palette series, which a new chart
            // needs before its first change notification.
            SetupChartTemplateSeries(chart);
            // Notifies the book with the GridChart after all three parts and the template series
            // exist.
            Book.GridChartChanged(wgc);
        }

        /// <summary>
        /// Maps the web charting enum to the model enum: null becomes Auto, other values are cast
        /// by their underlying number, so the two enums must have matching values.
        /// </summary>
        private Model.Charting.SeriesChartType ConvertChartType( SeriesChartType? type )
        {
            if ( type == null )
                return Model.Charting.SeriesChartType.Auto;
            else
                return (Model.Charting.SeriesChartType)type;
        }

        /// <summary>
        /// Rebuilds the template series only when the line-ness of the type changes, since border
        /// width is the only per-type difference the rebuild applies; switching between two
        /// non-line types keeps the existing series.
        /// </summary>
        private void SetupChartTemplateSeries(WebChart chart, SeriesChartType? oldType)
        {
            bool typeIsLine =
                ChartBuilder.SeriesIsLine(ConvertChartType(chart.CustomChartType));
            bool oldTypeIsLine = ChartBuilder.SeriesIsLine(ConvertChartType(oldType));
            if (typeIsLine != oldTypeIsLine)
                SetupChartTemplateSeries(chart);
        }

        /// <summary>
        /// Builds one series per palette colour, using that colour for both fill and border. Line
        /// types get a border width of 2 and others 0. The array replaces any earlier entry for
        /// this chart in Book.OriginalSeries.
        /// </summary>
        private void SetupChartTemplateSeries(WebChart chart)
        {
            Model.Charting.SeriesChartType type = ConvertChartType(chart.CustomChartType);

            Color[] pal = ChartBuilder.GetColorPalette(type);
            bool typeIsLine = ChartBuilder.SeriesIsLine(type);

            Series[] newSharedSeries = new Series[pal.Length];
            for (int i = 0; i < pal.Length; i++)
            {
                Series s = new Series();
                s.Color = s.BorderColor = pal[i];
                s.BorderWidth = typeIsLine ? 2 : 0;
                newSharedSeries[i] = s;
            }
            Book.OriginalSeries[chart] = newSharedSeries;
        }
        #endregion

        #region Adding And Removing Charts on Grids
        /// <summary>
        /// The three public add methods differ only in the GridChartAreaTypes value passed on.
        /// </summary>
        public void GridChartAddAll(Model.Grid grd)
        {
            const string actionName = "Add Grid Chart";

            Action a = CreateAction(actionName);
            AddGridChartOfType(grd, a, GridChartAreaTypes.All);
            ExecuteAndAddAction(a);
        }

        public void GridChartAddLowest(Model.Grid grd)
        {
            const string actionName = "Add Grid Chart";

            Action a = CreateAction(actionName);
            AddGridChartOfType(grd, a, GridChartAreaTypes.Lowest);
            ExecuteAndAddAction(a);
        }

        public void GridChartAddHighest(Model.Grid grd)
        {
            const string actionName = "Add Grid Chart";

            Action a = CreateAction(actionName);
            AddGridChartOfType(grd, a, GridChartAreaTypes.Highest);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Undo removes the last chart on the grid, which relies on the do step having appended its
        /// chart at the end and on no other chart being added to this grid since.
        /// </summary>
        private void AddGridChartOfType(
            Model.Grid grd,
            Action action,
            GridChartAreaTypes type)
        {
            Command c = new Command(
                delegate
                {
                    AddGridChartOfTypeExec(grd, type);
                },
                delegate
                {
                    RemoveGridChart( grd, grd.Charts.Count - 1 );
                }
                );
            action.Commands.Add(c);
        }

        /// <summary>
        /// Creates the chart, then sets its area type; Book.GridChartChanged has already been
        /// called inside CreateGridChart by then.
        /// </summary>
        private void AddGridChartOfTypeExec(
            Model.Grid grd,
            GridChartAreaTypes type)
        {
            GridChart gridChart;
            WebChart chart;

            CreateGridChart(grd, out gridChart, out chart);
            SetupGridChart(chart);
            gridChart.ChartAreaType = type;
        }

        /// <summary>
        /// Dimensions maps unique names to level numbers; they define the Members-type chart that
        /// AddGridChartLevelExec builds.
        /// </summary>
        public void GridChartAddLevel(
            Model.Grid grd, Dictionary<string, int> Dimensions)
        {
            const string actionName = "Add Grid Chart";

            Action a = CreateAction(actionName);
            AddGridChartLevel(grd, Dimensions, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Shares the remove-last-chart undo of AddGridChartOfType, with the same dependence on the
        /// new chart being last.
        /// </summary>
        private void AddGridChartLevel(
            Model.Grid grd,
            Dictionary<string, int> Dimensions,
            Action action)
        {
            Command c = new Command(
                delegate
                {
                    AddGridChartLevelExec(grd, Dimensions);
                },
                delegate
                {
                    RemoveGridChart( grd, grd.Charts.Count - 1 );
                }
                );
            action.Commands.Add(c);
        }

        /// <summary>
        /// Each dictionary pair becomes one GridChartDimension with its unique name and level, in
        /// the dictionary's enumeration order, and the area type is set to Members. The list is
        /// cleared first so only the supplied dimensions remain.
        /// </summary>
        private void AddGridChartLevelExec(
            Model.Grid grd,
            Dictionary<string, int> Dimensions)
        {
            GridChart gridChart;
            WebChart chart;

            CreateGridChart( grd, out gridChart, out chart );
            SetupGridChart( chart );
            gridChart.Dimensions.Clear();
            foreach (KeyValuePair<string, int> kvpair in Dimensions)
            {
                GridChartDimension d = new GridChartDimension();
                d.UniqueName = kvpair.Key;
                d.Level = kvpair.Value;
                gridChart.Dimensions.Add(d);
            }
            gridChart.ChartAreaType = GridChartAreaTypes.Members;
        }

        /// <summary>
        /// Uses the GridChart's name to find the matching WebChart among the sheet's charts and the
        /// shape of the same name, removing the sheet chart and shape before the grid link at
        /// Index.
        /// </summary>
        private void RemoveGridChart(Model.Grid grd, int Index)
        {
            GridChart gridChart = grd.Charts[Index];
            WebSheet webSheet = (WebSheet)Book.GetSheetForGrid(grd);
            string name = gridChart.ChartName;
            webSheet.Charts.RemoveAt(webSheet.Charts.FindIndex(
                delegate(WebChart chart) { return chart.Name == name; }));
            webSheet.Worksheet.Shapes[name].Delete();
            grd.Charts.RemoveAt(Index);
        }
        #endregion

        public void SetupGridChart(WebChart chart)
        {
        }

        #region Set Axis Rankings
        /// <summary>
        /// Public entry point for replacing an axis's ranking and filter functions with an XML
        /// description, recorded as one undoable action.
        /// </summary>
        public void GridSetAxisRankingsAndFilters(Axis axis, string RankFiltXml)
        {
            const string actionName = "Set Axis Rankings";

            Action a = CreateAction(actionName);
            SetAxisRankingsAndFilters(axis, RankFiltXml, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Captures the axis's current function XML when the command is built, so undo rewrites the
        /// exact previous description.
        /// </summary>
        private void SetAxisRankingsAndFilters(Axis axis, string RankFiltXml, Action action)
        {
            string OldRankFiltXml = axis.SetFunctions.Xml;

            Command c = new Command(
                delegate
                {
                    SetAxisRankingsAndFiltersExec(axis, RankFiltXml);
                },
                delegate
                {
                    SetAxisRankingsAndFiltersExec(axis, OldRankFiltXml);
                }
                );
            action.Commands.Add(c);
        }

        /// <summary>
        /// Clears the functions first, so a null or empty XML leaves the axis with none. Otherwise
        /// the XML is assigned inside a using block that creates an UnknownElementReader with
        /// Book.ReadCustomXml and disposes it as soon as the assignment ends.
        /// </summary>
        private void SetAxisRankingsAndFiltersExec(Axis axis, string RankFiltXml)
        {
            axis.SetFunctions.Clear();
            if (!string.IsNullOrEmpty(RankFiltXml))
            {
                using (new TalmeVio.Xml.Serialization.UnknownElementReader(Book.ReadCustomXml))
                {
                    axis.SetFunctions.Xml = RankFiltXml;
                }
            }
        }
        #endregion

        #region Refresh Query Tables
        /// <summary>
        /// Not undoable. For each query table on the sheet, checks whether its named range covers
        /// the cell at row Y, column X, and re-serializes every table that does; tables without a
        /// named range are skipped, and overlapping tables are each refreshed.
        /// </summary>
        public void QueryTableRefresh(string SheetName, int X, int Y)
        {
            foreach (QueryTable qt in Book.WebSheets[SheetName].QueryTables)
            {
                SpreadsheetGear.IRange cell = Book.Workbook.Worksheets[SheetName].Cells[Y, X];
                SpreadsheetGear.IName namedRange = qt.GetNamedRange(Book.Workbook.Worksheets[SheetName]);

                if (!(namedRange is null) && namedRange.RefersToRange.Intersect(cell) != null)
                    qt.SerializeToWorksheet(Book.Workbook.Worksheets[SheetName], true, Book.WebSheets[SheetName]);
            }
        }
        #endregion

        #region Cell Commenting
        /// <summary>
        /// The action name uses the column letter from ColumnLetter(X) and the row as Y + 1, since
        /// Y is zero-based; Y = 4 shows as row 5.
        /// </summary>
        public void CellAddComment(string SheetName, int X, int Y, string Text)
        {
            string actionName = "Comment cell "
                + SpreadsheetCommon.ColumnLetter(X) + (Y + 1).ToString();

            Action a = CreateAction(actionName);
            AddComment(SheetName, X, Y, Text, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// OldComment stays null when the cell has no comment, so undo passes null and
        /// AddCommentExec clears the comment instead of restoring text.
        /// </summary>
        private void AddComment(
            string SheetName,
            int X,
            int Y,
            string Text,
            Action action)
        {
            string OldComment = null;
            SpreadsheetGear.IRange cell =
                Book.Workbook.Worksheets[SheetName].Cells[Y, X];
            if (cell.Comment != null)
                OldComment = cell.Comment.Shape.TextFrame.Characters.Text;

            Command c = new Command(
                delegate
                {
                    AddCommentExec(SheetName, X, Y, Text);
                },
                delegate
                {
                    AddCommentExec(SheetName, X, Y, OldComment);
                });
            action.Commands.Add(c);
        }

        /// <summary>
        /// Three cases: no comment and non-empty text adds one; null or empty text clears any
        /// comment; otherwise the existing comment's text is overwritten. The WebSheet's copy is
        /// then set to the same text, including null or empty.
        /// </summary>
        private void AddCommentExec(
            string SheetName,
            int X,
            int Y,
            string Text)
        {
            SpreadsheetGear.IRange cell =
                Book.Workbook.Worksheets[SheetName].Cells[Y, X];
            if (cell.Comment == null && !String.IsNullOrEmpty(Text))
                cell.AddComment(Text);
            else if (String.IsNullOrEmpty(Text))
                cell.ClearComments();
            else
            {
                cell.Comment.Shape.TextFrame.Characters.Text = Text;
            }
            ((WebSheet)Book.WebSheets[SheetName]).SetComment(X, Y, Text);
        }
        #endregion

        #region Cube Commenting
        /// <summary>
        /// Builds the member tuple that identifies a commented cell. The Formula path parses the
        /// xl3cubecomment arguments of the active sheet's cell; the Grid path adds the grid's
        /// filter members, then one member per column list at location.X and one per row list at
        /// location.Y. A formula without xl3cubecomment, or any other commentType, leaves the
        /// connection null and throws ArgumentException.
        /// </summary>
        public CubeCommentMemberCollection GetCommentTuple(string commentType, Point location, Guid guid)
        {
            // Get the tuple and connection for this cell.
            Connection conn = null;
            List<string> allMemberUniqueNames = new List<string>();   // member and the attributes for the region.

            TalmeVio.Controller.CubeCommentController controller = 
                new TalmeVio.Controller.CubeCommentController( DataEngine, (Model.Workbook)Book );

            CubeCommentMemberCollection commentTuple = new CubeCommentMemberCollection();
            if (commentType == "Formula")
            {
                Model.Range cell = Book.ActiveWorksheet.Cells[location];
                if (cell.Formula.IndexOf("xl3cubecomment(", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    int connIndex;
                    string[] args, memNames;
                    Book.ArgumentSniffer.EvaluateXL3CubeCommentArguments(cell, out connIndex, out args, out memNames);
                    conn = Book.Connections[connIndex];
                    allMemberUniqueNames.AddRange(memNames);
                }
            }
            else if (commentType == "Grid")
            {
                Grid grd = Book.FindGrid(guid);
                conn = grd.Report.Connection;

                controller.AddFilterMembers(grd, commentTuple);

                // location.X selects the column position in each column-axis list and location.Y
                // the row position in each row-axis list.
                foreach (MemberInfoList list in grd.MembersOnColumns)
                    allMemberUniqueNames.Add(list[location.X].UniqueName);
                foreach (MemberInfoList list in grd.MembersOnRows)
                    allMemberUniqueNames.Add(list[location.Y].UniqueName);
            }

            if (conn == null)
                throw new ArgumentException("Invalid comment args.");

            foreach (string name in allMemberUniqueNames)
            {
                string hierUN = DataEngine.GetMemberProp(conn, name, "HIERARCHY_UNIQUE_NAME");
                string hierDef = DataEngine.GetHierProp(conn, hierUN, "DEFAULT_MEMBER");
                // The third argument is true when the member is its hierarchy's default member,
                // found by comparing against the hierarchy's DEFAULT_MEMBER property.
                commentTuple.Add(new CubeCommentMember(hierUN, name, name == hierDef));
            }

            return commentTuple;
        }

        /// <summary>
        /// Resolves where a comment belongs. "Grid" with a guid that finds a grid uses the grid's
        /// report connection and calls OnBeforeGridChanged, paired with OnAfterGridChanged in
        /// CommentChanged. Anything else, including a "Grid" type whose guid finds nothing, falls
        /// to the active sheet's cell and its xl3cubecomment arguments, without the formula check
        /// GetCommentTuple makes.
        /// </summary>
        private void GetCommentTarget(
            string commentType, Point location, Guid guid,
            out Connection conn, out Grid grd, out Model.Range cell)
        {
            grd = commentType == "Grid" ? Book.FindGrid(guid) : null;
            if (grd != null)
            {
                conn = grd.Report.Connection;
                cell = null;
                OnBeforeGridChanged(grd);
            }
            else
            {
                cell = Book.ActiveWorksheet.Cells[location];

                int connIndex;
                string[] args, memNames;
                Book.ArgumentSniffer.EvaluateXL3CubeCommentArguments(cell, out connIndex, out args, out memNames);
                conn = Book.Connections[connIndex];
            }
        }

        /// <summary>
        /// Runs after every repository change. It closes the grid change, reassigns the cell's
        /// formula to itself to force it to be evaluated again, then refreshes every grid and
        /// comment frame the controller reports for the connection, and finally marks formulae
        /// dirty so grids and query tables are refreshed.
        /// </summary>
        private void CommentChanged(Connection conn, Grid grd, Model.Range cell)
        {
            if (grd != null)
                OnAfterGridChanged(grd);
            if (cell != null && cell.HasFormula)
                cell.Formula = cell.Formula;    // refresh bad formulae

            IEnumerable<CommentFrame> commentFrames;
            IEnumerable<Grid> grids;
            new TalmeVio.Controller.CubeCommentController(DataEngine, (Model.Workbook)Book).GetObjectsToRefreshForConnection(conn, out commentFrames, out grids);

            foreach (TalmeVio.Model.Grid g in grids)
                this.Book.GridChanged(g, false);
            foreach (TalmeVio.Model.CommentFrame f in commentFrames)
                this.Book.RefreshCommentFrame(f);
            this.Book.DirtyFormulae();  // so grids and query tables get refreshed.
        }

        /// <summary>
        /// A null or empty array is a no-op; each attachment is stored with its name and content
        /// under the given comment id.
        /// </summary>
        private void AddAttachmentsToComment(TalmeVio.Web.Repository.Repository rep, int commentId, Attachment[] attachments)
        {
            if (attachments == null || attachments.Length == 0)
                return;
            foreach (Attachment a in attachments)
                rep.AddCubeCommentAttachment(a.Name, commentId, a.Content);
        }

        /// <summary>
        /// Resolves the target first, which for grids opens the change with OnBeforeGridChanged,
        /// then builds the tuple from the same arguments before adding the comment.
        /// </summary>
        public void CubeCommentAdd(string commentType, Point location, Guid guid, string commentHtml, TalmeVio.Web.Mvc.Model.CubeComments.Attachment[] attachments, string context = "")
        {
            // Get the workbook context.
            Connection conn;
            Grid grd;
            Model.Range cell;
            GetCommentTarget(commentType, location, guid, out conn, out grd, out cell);

            // Add the grid tuple members.
            CubeCommentMemberCollection commentTuple = GetCommentTuple(commentType, location, guid);

            // Do the comment.
            CubeCommentAdd(conn, grd, cell, commentTuple, commentHtml, attachments, context);
        }

        /// <summary>
        /// Parses the HTML into a comment, appends the tuple members, lets FixupGridComments adjust
        /// member order or tuple shape, then stores it with its parent members. Attachments are
        /// stored under newComment.CommentID as read after AddCubeComment returns, before the
        /// refresh runs.
        /// </summary>
        public void CubeCommentAdd(
            Connection conn, Grid grd, Model.Range cell,
            CubeCommentMemberCollection mems, string commentHtml, Attachment[] attachments, string context = "")
        {
            TalmeVio.Controller.CubeCommentController controller = 
                new TalmeVio.Controller.CubeCommentController( DataEngine, (Model.Workbook)Book );

            //Transform html to cubecomment object
            CubeComment newComment = controller.ReadHtml(commentHtml);

            //update members from connection for each comment
            newComment.Members.AddRange(mems);

            //Fix member ordering and/or tuple shape
            controller.FixupGridComments(conn, new CubeComment[] { newComment });

            //write out comment and attachments
            newComment.Context = context;
            TalmeVio.Web.Repository.Repository repository =
                new TalmeVio.Web.Repository.Repository((Model.Workbook)Book, null);

            repository.AddCubeComment(Book.CommentsKeyToUse, newComment, controller.GetParentMembers(conn, newComment.Members));
            AddAttachmentsToComment(repository, newComment.CommentID, attachments);

            // done! Refresh relevant stuff.
            CommentChanged(conn, grd, cell);
        }

        /// <summary>
        /// Resolves the target from the request arguments, then delegates to the overload that
        /// takes connection, grid and cell.
        /// </summary>
        public void CubeCommentEdit(
            string commentType, int commentID, Point location, Guid guid,
            string commentHtml, int[] deletedAttachments, Attachment[] attachments, string context = "")
        {
            // Get the workbook context.
            Connection conn;
            Grid grd;
            Model.Range cell;
            GetCommentTarget(commentType, location, guid, out conn, out grd, out cell);

            // Edit the comment.
            CubeCommentEdit(conn, grd, cell, commentID, commentHtml, deletedAttachments, attachments, context);
        }

        /// <summary>
        /// No member tuple is rebuilt on edit; the id and context come from the arguments. Listed
        /// attachments are deleted before new ones are added, and a null deletion list is skipped.
        /// </summary>
        public void CubeCommentEdit(
            Connection conn, Grid grd, Model.Range cell, int commentID, string commentHtml,
            int[] deletedAttachments, Attachment[] attachments, string context = "")
        {
            //Transform html to cubecomment object
            CubeComment amendedComment = new TalmeVio.Controller.CubeCommentController( DataEngine, (Model.Workbook)Book ).ReadHtml( commentHtml );

            //write edit out to repository
            amendedComment.CommentID = commentID;
            amendedComment.Context = context;
            TalmeVio.Web.Repository.Repository repository = new TalmeVio.Web.Repository.Repository((Model.Workbook)Book, null);
            repository.UpdateCubeComment(amendedComment);

            if (deletedAttachments != null)
            {
                foreach (int attachmentID in deletedAttachments)
                    repository.DeleteCubeCommentAttachment(commentID, attachmentID);
            }
            AddAttachmentsToComment(repository, amendedComment.CommentID, attachments);

            // done! Refresh relevant stuff.
            CommentChanged(conn, grd, cell);
        }

        /// <summary>
        /// Resolves the target first so the grid change is opened before the repository delete and
        /// closed by the refresh.
        /// </summary>
        public void CubeCommentDelete(string commentType, int commentID, Point location, Guid guid)
        {
            //Get the workbook context.
            Connection conn;
            Grid grd;
            Model.Range cell;
            GetCommentTarget(commentType, location, guid, out conn, out grd, out cell);

            //Delete the comment.
            CubeCommentDelete(commentID, conn, grd, cell);
        }

        /// <summary>
        /// Deletes by id only, then runs the same refresh as add and edit.
        /// </summary>
        public void CubeCommentDelete(int commentID, Connection conn, Grid grd, Model.Range cell)
        {
            //Delete the comment
            TalmeVio.Web.Repository.Repository repository = new TalmeVio.Web.Repository.Repository((Model.Workbook)Book, null);
            repository.DeleteCubeComment(commentID);

            //done! Refresh relevant stuff.
            CommentChanged(conn, grd, cell);
        }

        /// <summary>
        /// Resolves the target from the request arguments, then passes connection, grid and cell
        /// with the reply HTML and attachments to the overload taking them.
        /// </summary>
        public void CubeCommentReply(string commentType, int commentID, Point location, Guid guid, string commentHtml, Attachment[] attachments, string context = "")
        {
            // Get the workbook context.
            Connection conn;
            Grid grd;
            Model.Range cell;
            GetCommentTarget(commentType, location, guid, out conn, out grd, out cell);

            CubeCommentReply(conn, grd, cell, commentID, commentHtml, attachments, context);
        }

        #endregion
    }
}
