using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Excel.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Excel.Addin
{
    /// <summary>The state Core keeps, set up by its constructor (Core.cs) and read by the menus, the hooks and the functions.</summary>
    public partial class Core
    {
        /// <summary>The one running core; set first thing in the constructor.</summary>
        public static Core Instance { get; private set; }

        /// <summary>The Excel application the add-in is loaded in.</summary>
        public Microsoft.Office.Interop.Excel.Application Application { get; private set; }

        public WorkbookSet WorkbookSet { get; private set; }

        public Menu Menus { get; private set; }

        /// <summary>The publisher form while it is open; Core disposes it when the add-in shuts down.</summary>
        private TalmeVio.Excel.UserInterface.Forms.Publisher m_Publisher;

        /// <summary>Set by ExcelHooks once Excel's application events are connected.</summary>
        public bool EventsHooked { get; set; }

        /// <summary>The modal form Core is showing, brought to the front when Excel's window is activated.</summary>
        public System.Windows.Forms.Form ActiveForm { get; set; }

        /// <summary>Set when a task pane is clicked, so the next selection change is not taken as the user's.</summary>
        public bool HasTaskPaneBeenClicked { get; set; }

        /// <summary>The local cube files built in this session.</summary>
        public List<string> BuiltCubeFiles { get; private set; }

        public TalmeVio.Excel.Controller.LinkController LinkController => TalmeVio.Excel.Controller.LinkController.Instance;

        public TalmeVio.Excel.Controller.RowColumnVisibleController RowColumnVisibleController { get; private set; }

        public TalmeVio.Excel.UserInterface.ExcelDashboardHelper ExcelDashboardHelper { get; private set; }

        public ExcelDesignerHelper ExcelDesignerHelper { get; private set; }

        /// <summary>The object the task panes show; SetSelectedTaskPaneObject keeps one of them set.</summary>
        private TalmeVio.ViewModel.Interfaces.ISmallMultipleChart _selectedSmallMultipleChart;
        private TalmeVio.ViewModel.Interfaces.ITreemap _selectedTreemap;
        private TalmeVio.Model.Grid _slicerPaneGrid;
        private TalmeVio.Model.Table _tablePaneTable;
        private TalmeVio.Excel.Model.Worksheet _tablePaneSheet;
        private bool _RefreshRequestedFromFormattingPanel;

        /// <summary>The refreshes queued by the XL3Refresh commands, run by the timers' Tick once Excel is idle.</summary>
        private System.Windows.Forms.Timer _gridTimer, _tableTimer, _pivotViewTimer, _freestyleTimer;
        private bool _gridTimerSet, _tableTimerSet, _pivotViewTimerSet, _freestyleTimerSet;
        private TalmeVio.Model.Grid _refreshGrid;
        private TalmeVio.Model.Table _refreshTable;
        private TalmeVio.Model.Freestyle.FreestyleReport _refreshFreestyle;
        private TalmeVio.Model.Worksheet _refreshGridSheet, _refreshTableSheet, _refreshFreestyleSheet;
        private TalmeVio.Data.Connection _refreshPivotViewConnection;
        private Workbook _refreshPivotViewWorkbook;

        /// <summary>The sheets to auto-fit once a workbook has finished opening (null when no open is in progress).</summary>
        private HashSet<(TalmeVio.Model.Worksheet, bool, int)> _autoFitsDuringOpen;
        private bool _skipValidateConnectionsMessage;
        private TalmeVio.Excel.Controller.SensitivityLabelController _sensitivity;
        /// <summary>The Office message chart add-in, reached late-bound.</summary>
        private object _messageAddin;

        /// <summary>SheetCalculate's nesting: past MaxSheetCalculateDepth nested recalculations every call returns until the outermost ends.</summary>
        private int SheetCalculateDepth;
        private bool UnwindSheetCalculateStack;
        private const int MaxSheetCalculateDepth = 10;

        /// <summary>The query tables already given an AfterRefresh handler.</summary>
        private readonly HashSet<TalmeVio.Excel.Model.QueryTable> HookedUpQueryTables = new HashSet<TalmeVio.Excel.Model.QueryTable>();

        private TalmeVioLogger _logger;
        private TalmeVio.Excel.Controller.AuthTokenController _authTokenController;
        /// <summary>The workbooks (by hash code) waiting to be activated.</summary>
        private List<int> _waitingToActivate;

        /// <summary>Tells the user that a workbook to load could not be opened by Excel (WorkbookSet.HandleInvalidFormatBook).</summary>
        private void HandleInvalidFormatBook(string path)
        {
            _logger?.Warning("The workbook {path} could not be opened", path);
            TalmeVio.Excel.UserInterface.MessageBox.Show($"The workbook '{path}' could not be opened: its file format is not valid.");
        }

        /// <summary>Reads an element the serialiser does not know (the model's custom objects) through the active workbook.</summary>
        private object CreateSerialisableObject(ISerialisableObject sender, XmlReader reader)
        {
            return WorkbookSet.GetWorkbook().ReadCustomXml(sender, reader);
        }
    }
}
