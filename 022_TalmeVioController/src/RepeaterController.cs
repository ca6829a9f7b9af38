using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Resources;
using TalmeVio.Extensions;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model.SpreadsheetFunctions;
using static TalmeVio.Data.MemberInfo;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    public class RepeaterController : UndoableController
    {
        protected DataEngine _de;
        protected Workbook _book;
        protected Repeater _repeater;

        /// <summary>
        /// Initializes <see cref="Repeater" /> for duplication. This method will update
        /// the guids of the new <see cref="Repeater" />, and the datasources the repeater contains,
        /// so that no other objects share the same guid. This is because all references
        /// throughout the workbook enumerate children based off the guid.
        /// </summary>
        /// <param name="wb">The workbook that owns the <see cref="Repeater" />.</param>
        /// <param name="newRepeater">The repeater containing the details for Duplicating.</param>
        public static void UpdateNewDuplicatedRepeater(Workbook wb, Repeater newRepeater)
        {
            // update repeater guid
            newRepeater.Guid = Guid.NewGuid();

            // update all data sources with guids
            foreach (var ds in newRepeater.DataSources)
            {
                // warning: this will not work if a data source share the same name but reference
                // different connection types. For example, a reporting datasource and an analysis datasource
                // that share the same name - both data sources would be guaranteed to have the same
                // sessionId and report keys, meaning that even though the RTD controller only finds the
                // first in the dictionary, and the backend Function only updates the first in the dictionary.
                // thus, either the reporting or the analysis data source will be out of date.
                //
                // Luckily in Repeater, data sources can only contain reports.

                // the simplest solution to this problem is to generate a full, unique guid, which would then
                // propagate throug the sessionid and the report key.
                ds.Guid = Guid.NewGuid();
            }
        }

        public RepeaterController(DataEngine de, Workbook book, Repeater rep)
        {
            _de = de;
            _book = book;
            _repeater = rep;
        }

        public void SetupDefaultAppearance()
        {
            SetupDefaultAppearance(_repeater);
        }

        public static void SetupDefaultAppearance(Repeater rep)
        {
            rep.Layout = Repeater.Layouts.Vertical;
            rep.MaxRepeatCount = 20;
            rep.DisplayBackForwardControls = false;
            rep.PrintObject = true;
        }


        /// <summary>
        /// Uses the value paired with the first "member" cell, matched without regard to case. If
        /// there is none, it falls back to the first input of the row at that index.
        /// </summary>
        string GetDrillUniqueName(int index, Link link)
        {
            string un = null;

            for (int i = 0; i < link.Cells.Length && i < link.Values.Length; i++)
            {
                if (link.Cells[i].ToLower() == "member")
                {
                    un = link.Values[i]?.ToString();
                    break;
                }
            }
            if (un == null)
            {
                // drill on first dimension if we don't have a 'member' name
                un = _repeater.Inputs[index][0]?.ToString();
            }
            return un;

        }

        public bool DrillDown(int index, Link link)
        {
            string un = GetDrillUniqueName(index, link);

            if (un.IsNullOrEmpty())
                return false;

            Action a = CreateAction("DrillDown");

            Drill(un, a, false);

            // ready to drill
            // AddAction will execute the drill automatically for us
            ExecuteAndAddAction(a);

            return true;
        }

        public bool DrillUp(int index, Link link)
        {
            string un = GetDrillUniqueName(index, link);

            if (un.IsNullOrEmpty())
                return false;

            Action a = CreateAction("DrillUp");

            Drill(un, a, true);

            // ready to drill
            // AddAction will execute the drill automatically for us
            ExecuteAndAddAction(a);

            return true;
        }

        /// <summary>
        /// Adds a drill command only for the first report data source whose pivot axis holds the
        /// member's hierarchy. If none does, the action is left with no commands.
        /// </summary>
        void Drill(string un, Action a, bool drillUp)
        {
            RepeaterReportController ctrl;

            // find data source containing parent-most hierarchy on pivot axis
            Repeater.DataSource repDS = null;
            int dimIndex = 0;
            foreach (Repeater.DataSource ds in _repeater.DataSources)
            {
                if (ds.DataSourceType == DataSourceTypes.Cube)
                {
                    // Any lookup failure just skips this data source, including a member that does
                    // not belong to it or a dimension that is not found.
                    try
                    {
                        // if it's a member of this report's dimensionality, then this is it
                        string hier = _de.GetMemberProp(ds.Report.Connection, un, "HIERARCHY_UNIQUE_NAME");

                        TalmeVio.Data.ReportDefinition.Dimension dim = ds.Report.FindDimension(hier);

                        if (dim.Dimensions.Axis.ID == Axes.Pivot)
                        {
                            // got it - stop searching as we only ever drill on one dimension at once
                            repDS = ds;
                            dimIndex = dim.Dimensions.IndexOf(dim);

                            break;
                        }
                    }
                    catch
                    { 
                        // trap here as some dims simply don't belong on some source columns
                        // if we can't find one then we keep going until we DO fmind one
                        // for the return to be false, then we'll need to have searched through
                        // all columns - and failed to find one
                    }
                }
            }

            if (repDS != null)
            {
                ctrl = new RepeaterReportController(_de, _book, repDS, _repeater);
                // The drill runs later, when the action executes, so it uses the dimension index
                // and member captured here. Undo hands back to the report controller's own undo.
                a.Commands.Add(new Command(
                (Command.ExecuteDelegate)delegate()
                {
                    ctrl.DrillIntoMembers(CreateDummyCell(dimIndex, un), drillUp);
                }
                , (Command.UndoDelegate)delegate()
                {
                    ctrl.Undo();
                }
                ));
            }
        }

        /// <summary>
        /// The cell is built from the pivot axis, the dimension index and the member name, with -1
        /// in the next position.
        /// </summary>
        static List<GridMemberCell> CreateDummyCell(int dimIndex, string un)
        {
            // used by drilldown to 'drill' at the correct location
            // preferably this would be the actual cell that was clicked, but we don't
            // know that information here
            // so we simply pass a dummy one in instead
            GridMemberCell member = new GridMemberCell(Axes.Pivot, dimIndex, -1, un, MemberTypes.Member);
            return new List<GridMemberCell>() { member };
        }

        public List<RepeaterFormulaValidationResult> ValidateFormulae()
        {
            return ValidateFormulae(_repeater.RepeatRange);
        }

        public virtual List<RepeaterFormulaValidationResult> ValidateFormulae(Range rng)
        { return new List<RepeaterFormulaValidationResult>(); }

        public class RepeaterFormulaValidationResult
        {
            public RepeaterFormulaValidationResult(Types t, Range cell, Range refCell)
            {
                Type = t;
                Cell = cell;
                ReferencedCell = refCell;
            }

            public Types Type { get; private set; }
            public Range Cell { get; private set; }
            public Range ReferencedCell { get; private set; }

            /// <summary>
            /// A Flags enum, so one result can combine several problems.
            /// </summary>
            [Flags]
            public enum Types
            {
                None = 0,
                CellFixedInsideCopyArea = 1,
                SheetInReferenceInsideCopyArea = 2,
                SheetNotInReferenceOutsideCopyArea = 4,
                Failure = 8,
                KnownError = 16,
                Warning = 32
            }

        }

        class RepeaterReportController : UndoableReportController
        {
            Repeater _repeater;

            public RepeaterReportController(DataEngine de, Workbook book, ILinkedReport rep, Repeater repeater)
                : base(de, book, rep)
            {
                _repeater = repeater;
            }

            // A repeater keeps no retrieved members, so no dimension's members are found.
            protected override bool FindRetrievedMembers(Dimension dim, out List<MemberInfo> members)
            {
                members = null;
                return false;
            }
        }
    }
}
