using System;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Provides the ability to modify the definition of a <see cref="Grid">Grid</see> object with undo/redo support.
    /// </summary>
    public partial class UndoableGridController : UndoableController
    {
        #region Fields

        private DataEngine _de;
        private Workbook _book;
        private Grid _grid;

        private string _currentXml;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets whether grid changes are ignored.
        /// </summary>
        public static bool IgnoreChanges { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes the static members of the <see cref="UndoableGridController">UndoableGridController</see> class.
        /// </summary>
        static UndoableGridController()
        {
            // A static switch: setting it suppresses change recording for every grid controller in
            // the process.
            IgnoreChanges = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UndoableGridController">UndoableGridController</see> class.
        /// </summary>
        /// <param name="de">The data engine instance to be used for future query operations.</param>
        /// <param name="book">The workbook object that the grid displays data for.</param>
        /// <param name="grid">The grid object to be controlled.</param>
        internal UndoableGridController(DataEngine de, Workbook book, Grid grid)
        {
            _de = de;
            _book = book;
            _grid = grid;

            // This baseline XML is what the first recorded change can be undone back to.
            _currentXml = _grid.Xml;
        }

        #endregion

        #region Overrides

        public override void Undo(int Steps)
        {
            base.Undo(Steps);
            // Runs after both undo and redo because each one reloads the grid from XML, which
            // leaves its connection unbound.
            AfterLoadXml();
        }

        public override void Redo(int Steps)
        {
            base.Redo(Steps);
            AfterLoadXml();
        }

        private void AfterLoadXml()
        {
            // After reconstituting the report, the DataGetterTask inside it will be null but the DataGetter will not be updated if connections were removed.
            _book.UpdateConnection(_grid.Report);
        }

        #endregion

        #region Report Actions

        /// <summary>
        /// Records the current state of the report in the undo stack.
        /// </summary>
        public void AddGridChange()
        {
            if (IgnoreChanges)
            {
                return;
            }

            string userDescription = "Grid changed";
            Action action = CreateAction(userDescription);

            // Nothing is pushed when the XML is unchanged, so the undo stack never holds empty
            // steps.
            if (AddGridChange(action))
            {
                ExecuteAndAddAction(action);
            }            
        }

        private bool AddGridChange(Action action)
        {
            string newXml = _grid.Xml;
            string oldXml = _currentXml;
            if (newXml == oldXml)
            {
                // No change has occurred, so do not bother
                return false;
            }

            // The grid already holds the new state when the change is recorded, so the first
            // execute skips reloading it; later redos reapply the XML.
            bool firstTime = true;

            Command cmdGridChange = new Command(
                () => { if (!firstTime) AddGridChangeExec(newXml); firstTime = false; },
                () => AddGridChangeExec(oldXml));

            action.Commands.Add(cmdGridChange);

            // Moves the baseline forward so the next change is diffed against this state.
            _currentXml = newXml;

            return true;
        }

        private void AddGridChangeExec(string xml)
        {
            _grid.Xml = xml;
            _currentXml = xml;
            AfterLoadXml();
        }

        #endregion
    }
}
