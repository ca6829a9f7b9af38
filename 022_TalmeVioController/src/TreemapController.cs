using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Class to encapsulate the controller methods on the Treemap class
    /// </summary>
    public partial class TreemapController : UndoableReportController
    {
        #region Public properties

        /// <summary>
        /// The associated treemap
        /// </summary>
        public Treemap Treemap { get; private set; }

        #endregion

        #region Construction

        /// <summary>
        /// Constructs a new controller that is used to modify the treemap report.
        /// </summary>
        /// <param name="de">The data engine that will be used to execute queries and process the report data.</param>
        /// <param name="tree">The treemap to be displayed.</param>
        public TreemapController(DataEngine de, Workbook book, Model.Treemap tree)
            : base(de, book,tree)
        {
            Treemap = tree;
        }

        #endregion

        // A treemap keeps no retrieved members, so no dimension's members are found.
        protected override bool FindRetrievedMembers(Dimension dim, out List<MemberInfo> members)
        {
            members = null;
            return false;
        }

        #region Treemap setup

        /// <summary>
        /// Reformat the chart with the given segment colours and place the report into the standard vertical layout.
        /// </summary>
        /// <param name="SegmentColors">The list of colours to be assigned to segments.</param>
        /// <remarks>
        /// The text format is changed to be set to Verdana, 8pt.
        /// The legend is enabled and placed at the bottom.
        /// </remarks>
        public void SetupDefaultAppearance(IEnumerable<Color> SegmentColors)
        {
            // Delegates with blnSetupReport set, so every dimension is also moved off the Columns
            // axis and Measures is placed on Rows.
            SetupDefaultAppearance(SegmentColors, true);
        }

        /// <summary>
        /// Resets only colour, font family and size; Bold, Italic and Underline are set to
        /// DontChange rather than off.
        /// </summary>
        public void SetupDefaultTextFormat()
        {
            Treemap.TextFormat.ForeColor = Color.Empty;
            Treemap.TextFormat.FontFamily = "Verdana";
            Treemap.TextFormat.FontSize = 8;
            Treemap.TextFormat.Bold = CellFormat.DoFormatting.Automatic;
            Treemap.TextFormat.Italic = CellFormat.DoFormatting.Automatic;
            Treemap.TextFormat.Underline = CellFormat.DoFormatting.Automatic;
        }

        public void SetupDefaultAppearance(IEnumerable<Color> SegmentColors, bool blnSetupReport)
        {
            Treemap.ValueResolutionMode = Treemap.ValueResolutionModes.FinestLevel;
            // A new gradient is created each time, so repeated calls never append to colours added
            // by an earlier call.
            Treemap.ColorGradient = new ColorGradient();
            Treemap.ColorGradient.GradientType = ColorGradient.GradientTypes.BelowMinimum;
            Treemap.ColorGradient.SegmentColors.AddRange(SegmentColors);

            SetupDefaultTextFormat();

            #region Legend

            Treemap.Legend.Enabled = true;
            Treemap.Legend.Position = Positions.Bottom;
            Treemap.Legend.Height = 30;
            Treemap.Legend.Format = new CellFormat{FontFamily = "Arial", FontSize=8};

            #endregion
            Treemap.UseCubeFormats = true;

            if (Treemap.Report != null && blnSetupReport)
            {
                // Move all the columns off the Columns Axis
                DimensionCollection dims = Treemap.Report.Axes[Axes.Columns].Dimensions;
                // Move takes dims[0] out of the Columns collection, so the count falls on each
                // pass; indexing by a rising counter would skip every other dimension.
                while (dims.Count > 0)
                {
                    dims[0].Move(Axes.Filters);
                }

                // Move Measures to the rows axis if found
                Dimension md = Treemap.Report.MeasuresDimension;
                // A report with no measures dimension keeps its current axes, apart from the
                // columns already moved to Filter.
                if (md != null)
                {
                    md.Move(Axes.Rows);
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns false only when nothing was drilled, so no action is added to the undo stack.
        /// </summary>
        public bool DrillArea(string caption, int depth, bool hasChildren, string parent)
        {            
            string drillon = caption;
            
            // A depth beyond the current path length means the area is one level above the path,
            // so the parent is pushed instead of the caption.
            if (depth > Treemap.DrillPath.Count)
            {
                // In Ascending mode and at top level
                drillon = parent;                
            }
            else if (!hasChildren)
            {
                // Area has no children, so do not drill!
                return false;
            }

            string desc = "Drill " + drillon;
            Action action = CreateAction(desc);

            DrillArea(drillon, action);
            ExecuteAndAddAction(action);

            return true;
        }

        private void DrillArea(string drillon, Action action)
        {
            // Undo pops the last path entry, which relies on actions being undone in reverse order
            // so that entry is the one this command pushed.
            Command cmd = new Command(() => DrillAreaExec(drillon), () => DrillAreaExec());
            action.Commands.Add(cmd);
        }

        private void DrillAreaExec(string drillon)
        {
            Treemap.DrillPath.Add(drillon);
        }

        private void DrillAreaExec()
        {
            Treemap.DrillPath.RemoveAt(Treemap.DrillPath.Count - 1);
        }

        /// <summary>
        /// Only the three listed layouts can be drilled; any other layout throws ArgumentException
        /// with no message.
        /// </summary>
        public void DrillArea(IEnumerable<string> parents, IEnumerable<string> uniquenames)
        {
            switch (Treemap.Layout)
            {
                case Model.Treemap.ReportLayoutTypes.Row:
                    DrillAreaRow(uniquenames);
                    break;

                case Model.Treemap.ReportLayoutTypes.RowAndDescendants:
                    DrillAreaRowAndDescendants(uniquenames);
                    break;

                case Model.Treemap.ReportLayoutTypes.RowAndPage:
                    DrillAreaRowAndPage(parents, uniquenames);
                    break;

                default:
                    throw new ArgumentException();
            }
        }

        private void DrillAreaRow(IEnumerable<string> uniquenames)
        {
            // Each unique name becomes a cell located by its hierarchy's axis and position; see
            // GetCell.
            List<GridMemberCell> cells = new List<GridMemberCell>();
            foreach (string un in uniquenames)
            {
                cells.Add(GetCell(un));
            }

            if (cells.Count > 0)
            {
                DrillIntoMembers(cells);
            }
        }

        private void DrillAreaRowAndDescendants(IEnumerable<string> uniquenames)
        {
            List<GridMemberCell> cells = new List<GridMemberCell>();
            foreach (string un in uniquenames)
            {
                cells.Add(GetCell(un));
            }

            if (cells.Count > 0)
            {
                // Find hierarchy and find the level
                string hierarchyUN = null;
                // The target level is the deepest of the current descendants level and one below
                // each drilled member. For example, level 2 with members at levels 1 and 3 gives
                // 4.
                int lvlNo = Convert.ToInt32(DataEngine.GetLevelProp(Treemap.Report.Connection, Treemap.DescendantsAtLevel, "LEVEL_NUMBER"));
                foreach (GridMemberCell cell in cells)
                {
                    // Only the last cell's hierarchy is kept, so all cells are expected to share
                    // one hierarchy.
                    hierarchyUN = DataEngine.GetMemberProp(Treemap.Report.Connection, cell.UniqueName, "HIERARCHY_UNIQUE_NAME");
                    int memLvlNo = Convert.ToInt32(DataEngine.GetMemberProp(Treemap.Report.Connection, cell.UniqueName, "LEVEL_NUMBER"));
                    lvlNo = Math.Max(lvlNo, memLvlNo + 1);
                }

                string UniqueName = null;
                try
                {
                    UniqueName = DataEngine.GetLevelProp(Treemap.Report.Connection, hierarchyUN, lvlNo, "LEVEL_UNIQUE_NAME");
                }
                catch (MetadataException)
                {
                    // If UniqueName refers to the lowest level, the query to obtain the unique name for the next level results in an error.
                }

                // If there is no level below the target, the layout falls back to rows only, since
                // there is nothing left to show in pages.
                Model.Treemap.ReportLayoutTypes type = (UniqueName == null) ? Model.Treemap.ReportLayoutTypes.Row : Model.Treemap.ReportLayoutTypes.RowAndDescendants;

                // The layout change and the drill are grouped so that a single undo reverses both.
                BeginCompositeAction("Drilling into");
                UpdateLayout(type, UniqueName);
                DrillIntoMembers(cells);
                EndCompositeAction();
            }
        }

        public void UpdateLayout(Model.Treemap.ReportLayoutTypes newLayoutType, string newDescLevel)
        {
            string desc = "Update Layout";
            Action action = CreateAction(desc);

            UpdateLayout(newLayoutType, newDescLevel, action);
            ExecuteAndAddAction(action);
        }

        private void UpdateLayout(Model.Treemap.ReportLayoutTypes newLayoutType, string newDescLevel, Action action)
        {
            // The old values are captured when the command is built, not when it runs, so undo
            // restores the state seen at creation.
            Model.Treemap.ReportLayoutTypes oldLayoutType = Treemap.Layout;
            string oldDescLevel = Treemap.DescendantsAtLevel;

            Command cmd = new Command(
                () => UpdateLayoutExec(newLayoutType, newDescLevel), 
                () => UpdateLayoutExec(oldLayoutType, oldDescLevel));
            action.Commands.Add(cmd);
        }

        private void UpdateLayoutExec(Model.Treemap.ReportLayoutTypes layoutType, string descLevel)
        {
            Treemap.Layout = layoutType;
            Treemap.DescendantsAtLevel = descLevel;
        }

        private void DrillAreaRowAndPage(IEnumerable<string> parents, IEnumerable<string> uniquenames)
        {
            // Filtering to the parents and drilling into the children form one composite action,
            // so one undo reverses both.
            BeginCompositeAction("Drilling into");

            List<GridMemberCell> cells = new List<GridMemberCell>();
            foreach (string un in parents)
            {
                cells.Add(GetCell(un));
            }

            if (cells.Count > 0)
            {
                KeepOnlyMembers(cells);
            }

            cells = new List<GridMemberCell>();
            foreach (string un in uniquenames)
            {
                cells.Add(GetCell(un));
            }

            if (cells.Count > 0)
            {
                DrillIntoMembers(cells);
            }

            EndCompositeAction();
        }

        private GridMemberCell GetCell(string un)
        {
            string hierarhyUN = DataEngine.GetMemberProp(Treemap.Report.Connection, un, "HIERARCHY_UNIQUE_NAME");
            Dimension dim = Treemap.Report.FindDimension(hierarhyUN);
            // Row index -1 marks a cell not tied to a grid position; the member type is left
            // Unknown. This throws if the member's hierarchy is not in the report.
            return new GridMemberCell(dim.Dimensions.Axis.ID, dim.Dimensions.IndexOf(dim), -1, un, MemberInfo.MemberTypes.Member);
        }

        /// <summary>
        /// Gives the copy a fresh Guid so it does not share an identity, or a grid controller key,
        /// with its source, then rebinds its report and query to this workbook's connections.
        /// </summary>
        public static void UpdateNewDuplicatedChart(Workbook book, Model.Treemap chart)
        {
            chart.Guid = Guid.NewGuid();
            if (chart.Report != null)
            {
                book.UpdateConnection(chart.Report);
            }
            
            if (chart.Query != null)
            {
                book.UpdateConnection(chart.Query);
            }
        }

        public void UpdateTreemap(Model.Treemap treemapCopy, bool preserveSize)
        {
            string userDescription = "Change Treemap Type";
            Action action = CreateAction(userDescription);

            UpdateTreemap(treemapCopy, preserveSize, action);
            ExecuteAndAddAction(action);
        }

        private void UpdateTreemap(Model.Treemap treemapCopy, bool preserveSize, Action action)
        {
            // The whole definition is swapped as XML both ways, so undo also reverts any unrelated
            // edits made in the copy.
            string newXml = treemapCopy.Xml;
            string originalXml = Treemap.Xml;

            Command cmd = new Command(
                () => UpdateTreemapExec(newXml, preserveSize),
                () => UpdateTreemapExec(originalXml, preserveSize));
            action.Commands.Add(cmd);
        }

        private void UpdateTreemapExec(string xml, bool preserveSize)
        {
            float width = Treemap.Width, height = Treemap.Height;
            Treemap.Xml = xml;
            if (preserveSize)
            {
                Treemap.Width = width;
                Treemap.Height = height;
            }
        }

        /// <summary>
        /// This change is not recorded as an undoable action.
        /// </summary>
        public void SetSelectedMembers(IEnumerable<string> uniqueNames)
        {
            Treemap.SelectedMembers.Clear();
            AddSelectedMembers(uniqueNames);
        }

        public void AddSelectedMembers(IEnumerable<string> uniqueNames)
        {
            // For other data source types the call does nothing, so SetSelectedMembers then leaves
            // the selection empty.
            if (Treemap.DataSourceType == DataSourceTypes.Cube)
            {
                foreach (string un in uniqueNames)
                {
                    string hierarchyUN = DataEngine.GetMemberProp(Treemap.Report.Connection, un, "HIERARCHY_UNIQUE_NAME");
                    // Only one member per hierarchy is kept; later names from the same hierarchy
                    // are ignored.
                    if (!Treemap.SelectedMembers.ContainsKey(hierarchyUN))
                    {
                        Treemap.SelectedMembers.Add(hierarchyUN, un);
                    }
                }
            }
        }

        #region Selection Info

        /// <summary>
        /// Retrieves a disposable object that stores the selection/drill path information.
        /// </summary>
        /// <returns>The object with the stored information.</returns>
        public SelectionInfo GetSelectionInfo()
        {
            return new SelectionInfo(Treemap);
        }

        /// <summary>
        /// Applies the given information to the embedded treemap definition.
        /// </summary>
        /// <param name="info">A previously-saved object with the selection/drill path information.</param>
        public void ApplySelectionInfo(SelectionInfo info)
        {
            // Disposing writes the stored selections back into the treemap.
            info.Dispose();
        }

        /// <summary>
        /// Utility class for storing selections.
        /// </summary>
        /// <remarks>
        /// The object can be disposed, at which point the stored selections will be restored.
        /// </remarks>
        public class SelectionInfo : IDisposable
        {
            /// <summary>
            /// The treemap to be stored.
            /// </summary>
            private Model.Treemap _tm;

            /// <summary>
            /// The selections.
            /// </summary>
            private Dictionary<string, string> _selectedMembers;

            /// <summary>
            /// Constructs the object and stores the given treemap's selection information.
            /// </summary>
            /// <param name="tm">The treemap.</param>
            internal SelectionInfo(Model.Treemap tm)
            {
                _tm = tm;
                StoreSelectionInfo();
            }

            /// <summary>
            /// Dispose the object, which restores the stored treemap member selection information.
            /// </summary>
            public void Dispose()
            {
                RestoreSelectionInfo();
            }

            /// <summary>
            /// Stores the information from the treemap.
            /// </summary>
            private void StoreSelectionInfo()
            {
                if (_tm.SelectedMembers.Count > 0)
                {
                    // The comparer is copied so that key matching on restore behaves the same as
                    // in the treemap.
                    _selectedMembers = new Dictionary<string, string>(_tm.SelectedMembers, _tm.SelectedMembers.Comparer);
                }
            }

            /// <summary>
            /// Restores the stored information to the treemap.
            /// </summary>
            private void RestoreSelectionInfo()
            {
                // If the selection was empty when stored, restore leaves the current selection as
                // it is rather than clearing it.
                if (_selectedMembers != null)
                {
                    _tm.SelectedMembers.Clear();
                    foreach (KeyValuePair<string, string> kvp in _selectedMembers)
                    {
                        _tm.SelectedMembers.Add(kvp.Key, kvp.Value);
                    }
                }
            }
        }

        #endregion
    }
}
