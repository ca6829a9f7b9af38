using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Provides the ability to modify the definition of a <see cref="Report">Report</see> object with undo/redo support.
    /// </summary>
    public abstract partial class UndoableReportController : UndoableController
    {
        #region Public properties

        public DataEngine DataEngine { get; private set; }
        public Workbook Book { get; private set; }
        protected ILinkedReport LinkedReport { get; set; }
        protected Report Report { get { return LinkedReport.Report; } }
        /// <summary>
        /// A dictionary key that stands for the whole report XML rather than a dimension's unique
        /// name.
        /// </summary>
        const string ReportXmlKey = "xl3repxml";
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="UndoableReportController">UndoableReportController</see> class.
        /// </summary>
        /// <param name="de">The data engine instance to be used for query operations.</param>
        /// <param name="book">The workbook object for finding other linked objects</param>
        /// <param name="rep">The report object to be controlled.</param>
        public UndoableReportController(DataEngine de, Workbook book, ILinkedReport rep)
        {
            DataEngine = de;
            Book = book;
            LinkedReport = rep;
        }

        #endregion

        #region Report Actions

        /// <summary>
        /// Adjusts the report definition to drill into the data relating to each of the specified dimension members and stored
        /// the name of applied adjustment.
        /// </summary>
        /// <param name="cells">The collection of <see cref="GridMemberCell">GridMemberCell</see> instances, each containing the 
        /// information about the dimension and hierarchy that is to be drilled.</param>
        /// <param name="drillUp">True is drilling up</param>
        public void DrillIntoMembers(List<GridMemberCell> cells, bool drillUp=false)
        {
            // Check whether members can be drilled
            if (!ReportController.ValidateDrills(DataEngine, Report, cells))
            {
                // An invalid drill returns without adding anything to the undo stack.
                return;
            }

            string userDescription = "Drill Into ";
            if (cells.Count == 1)
            {
                userDescription += cells[0].UniqueName;
            }
            else
            {
                userDescription += cells.Count.ToString() + " members";
            }
            Action action = CreateAction(userDescription);

            DrillIntoMembers(cells, drillUp, action);
            ExecuteAndAddAction(action);
        }

        protected virtual void DrillIntoMembers( List<GridMemberCell> cells, bool drillUp, Action action)
        {
            // The dimensions' XML is captured before the drill, so undo restores the pre-drill
            // setup.
            Dictionary<string, string> DimOriginalXml = GetDimensionsSetup(cells);
            Command cmdDrillDown = new Command(
                () => DrillIntoMembersExec(cells, drillUp),
                () => RestoreMembersExec(DimOriginalXml));
            action.Commands.Add(cmdDrillDown);
        }

        protected virtual bool DimensionsSetupStoreReportXml { get { return false; } }
        private Dictionary<string, string> GetDimensionsSetup(IEnumerable<GridMemberCell> cells)
        {
            return GetDimensionsSetup(cells.Select((GridMemberCell cell) => { return Report.Axes[cell.Axis].Dimensions[cell.Dimension]; }));
        }

        private Dictionary<string, string> GetDimensionsSetup(IEnumerable<Dimension> dimensions)
        {
            Dictionary<string, string> DimOriginalXml = new Dictionary<string, string>();
            if (DimensionsSetupStoreReportXml)
            {
                // Subclasses that return true snapshot the whole report, which also covers
                // dimensions the drill may move.
                DimOriginalXml.Add(ReportXmlKey, Report.Xml);
            }
            else {
                foreach (Dimension dim in dimensions)
                {
                    // Each dimension is stored once even when several cells refer to it, keeping
                    // its first state.
                    if (!DimOriginalXml.ContainsKey(dim.UniqueName))
                    {
                        DimOriginalXml.Add(dim.UniqueName, dim.Xml);
                    }
                }
            }
            return DimOriginalXml;
        }

        private void DrillIntoMembersExec(List<GridMemberCell> cells, bool drillUp = false)
        {
            IEnumerable<Dimension> dims = CreateReportController().DrillIntoMembers(cells, drillUp);
            foreach (Dimension md in dims)
            {
                // Update any area links on any models
                Book.ApplySelectionLinks(LinkedReport, md.UniqueName);
            }
        }

        private ReportController CreateReportController()
        {
            // Layout objects get a controller bound to the layout itself so that dimension moves
            // affect the layout; others use the bare report.
            ReportController ctrl = (LinkedReport is IMultidimensionalLayoutObject md) ?
                new ReportController(DataEngine, md) :
                new ReportController(DataEngine, Report);

            // A new controller is created on each execute, so the event is wired to each fresh
            // instance.
            ctrl.DimensionMoved += Ctrl_DimensionMoved;
            return ctrl;
        }

        protected virtual void Ctrl_DimensionMoved(object sender, EventArgs<(Dimension, Axes)> e)
        {
        }
        /// <summary>
        /// Adjusts the report definition to only display the data relating to each of the specified dimension members.
        /// </summary>
        /// <param name="cells">The collection of <see cref="GridMemberCell">GridMemberCell</see> instances, each containing the 
        /// information about the dimension and member to retain in the data.</param>
        public void KeepOnlyMembers(List<GridMemberCell> cells)
        {
            string userDescription = "Keep Only ";
            if (cells.Count == 1)
            {
                userDescription += cells[0].UniqueName;
            }
            else
            {
                userDescription += cells.Count.ToString() + " members";
            }
            Action action = CreateAction(userDescription);

            KeepOnlyMembers(cells, action);
            ExecuteAndAddAction(action);
        }

        private void KeepOnlyMembers(List<GridMemberCell> cells, Action action)
        {
            Dictionary<string, string> DimOriginalXml = GetDimensionsSetup(cells);
            Command cmdKeepMember = new Command(
                () => KeepOnlyMembersExec(cells),
                () => RestoreMembersExec(DimOriginalXml));
            action.Commands.Add(cmdKeepMember);
        }

        private void KeepOnlyMembersExec(List<GridMemberCell> cells)
        {
            List<Dimension> dims = new List<Dimension>();
            foreach (GridMemberCell cell in cells)
            {
                Dimension dim = Report.Axes[cell.Axis].Dimensions[cell.Dimension];
                // Each dimension is cleared only the first time it appears, so several cells on
                // one dimension add up to several included members.
                if (!dims.Contains(dim))
                {
                    dim.Clear();
                    dims.Add(dim);
                }

                Member KeepMem = DataEngine.InitMember(Report.Connection, cell.UniqueName);
                MemberSelectionType SelectionType = MemberSelectionType.Include;
                
                // Selections are added in cell order, all with the same value 0 as their last
                // argument.
                dim.MemberSelections.Add(new MemberSelection(KeepMem, SelectionType, 0));
            }

            foreach (Dimension md in dims)
            {
                // Update any area links on any models
                Book.ApplySelectionLinks(LinkedReport, md.UniqueName);
            }
        }

        /// <summary>
        /// Adjusts the report definition to exclude each of the specified dimension members from the data.
        /// </summary>
        /// <param name="cells">The collection of <see cref="GridMemberCell">GridMemberCell</see> instances, each containing the 
        /// information about the dimension and member that is to be excluded from the data.</param>
        public void KeepAllExcept(List<GridMemberCell> cells)
        {
            // Cells are grouped per dimension first, so the undo description counts dimensions,
            // not members.
            KeepAllExcept(ReportController.GroupSelectedMembers(Report, cells));
        }

        protected abstract bool FindRetrievedMembers(Dimension dim, out List<MemberInfo> members);

        public void KeepAllExcept(Dictionary<Dimension, List<string>> MembersByDimension)
        {
            string userDescription = "Keep All Except ";
            if (MembersByDimension.Count == 1)
            {
                userDescription += MembersByDimension.Keys.First().UniqueName;
            }
            else
            {
                userDescription += MembersByDimension.Count.ToString() + " members";
            }
            Action action = CreateAction(userDescription);

            KeepAllExcept(MembersByDimension, action);
            ExecuteAndAddAction(action);
        }
        private void KeepAllExcept(Dictionary<Dimension, List<string>> MembersByDimension, Action action)
        {
            Dictionary<string, string> DimOriginalXml = GetDimensionsSetup(MembersByDimension.Keys);
            Command cmdKeepAllExcept = new Command(
                () => KeepAllExceptExec(MembersByDimension),
                () => RestoreMembersExec(DimOriginalXml));
            action.Commands.Add(cmdKeepAllExcept);
        }

        private void KeepAllExceptExec(Dictionary<Dimension, List<string>> MembersByDimension)
        {
            foreach (var md in MembersByDimension)
            {
                Dimension dim = md.Key;
                // A dimension whose retrieved members cannot be found is left unchanged.
                if (FindRetrievedMembers(dim, out List<MemberInfo> mbrs))
                {
                    List<string> mbrsUNs = md.Value;
                    ReportController.KeepAllExcept(DataEngine, Report.Connection, dim, mbrs, mbrsUNs);
                }
            }
        }

        public void SelectMembers(Dimension selections)
        {
            Action action = CreateAction("Select Members");
            SelectMembers(selections, action);
            ExecuteAndAddAction(action);
        }

        protected void SelectMembers(Dimension selections, Action action)
        {
            // The old dimension is looked up before the command is built, so undo applies the
            // setup found at that moment.
            Dimension oldDim = Report.FindDimension(selections.UniqueName);
            Command cmdConsolidate = new Command(
                () => SelectMembersExec(selections, true),
                () => SelectMembersExec(oldDim, false));
            action.Commands.Add(cmdConsolidate);
        }

        /// <summary>
        /// Puts back the dimensions (or the whole report) stored by GetDimensionsSetup before a change.
        /// </summary>
        private void RestoreMembersExec(Dictionary<string, string> DimOriginalXml)
        {
            foreach (var kv in DimOriginalXml)
            {
                if (kv.Key == ReportXmlKey)
                {
                    Report.Xml = kv.Value;
                    Book.UpdateConnection(Report);
                    continue;
                }
                Dimension dim = Report.FindDimension(kv.Key);
                if (dim != null)
                {
                    dim.Xml = kv.Value;
                    Book.ApplySelectionLinks(LinkedReport, dim.UniqueName);
                }
            }
        }

        private void SelectMembersExec(Dimension NewDimension, bool ClearDrivenRange)
        {
            ReportController.SelectMembersImpl(Report, NewDimension);
        }

        #endregion
    }
}
