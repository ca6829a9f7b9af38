/*
 * Edits a table's business template: the user picks a predefined template type, the time
 * hierarchies and levels, and rule members on the column axis, and the code generates or edits the
 * template's columns. Two lists of template types are kept in step: the full list, and a user list
 * in which the plan and forecast variants fold into a base type plus two pairs of flags. Axis
 * updates from the base editor drive the rest: a change on the columns reslices every column and
 * refreshes the rule pickers, and a change on the rows adds or removes member columns so each row
 * hierarchy has one. Applying the template checks the columns, then the rows, then the time info,
 * builds the rule selections, has a controller generate the columns, and stores the type and rules
 * on the template. Accepting regenerates when there are no columns, or when the user agrees after
 * a change, then validates and commits each column before the base; cancelling rebuilds the query
 * and template and restores the column captions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Controller;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.View;

using System.Windows.Input;

using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

using System.ComponentModel;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.Extensions;
using System.Windows;
using TalmeVio.Collections;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Keeps two linked selections of template type, SelectedTemplate from the full list and
    /// SelectedUserTemplate with its date/scenario and plan/forecast flags. Each setter recomputes
    /// the other through SetupSelectedUserTemplate or SetupSelectedTemplate. The recursion ends
    /// because every setter does nothing when its value is unchanged.
    /// </summary>
    public class BusinessTableTemplateViewModel : ReportEditorViewModelBase
    {
        /// <summary>
        /// Current entry from Templates, the full list that includes the PL and FC variants; it is
        /// the type used for validation and for generating columns.
        /// </summary>
        PredfinedTemplate _selectedTemplate;
        /// <summary>
        /// Entry from UserTemplates; together with the two flags below it maps back to exactly one
        /// entry of Templates.
        /// </summary>
        PredfinedTemplate _selectedUserTemplate;
        /// <summary>
        /// True for a date comparison and false for a scenario comparison; UserTemplateIsScenario
        /// is its negation.
        /// </summary>
        bool _userTemplateIsDate;
        /// <summary>
        /// Chooses between the PL and FC variant; it only matters when _userTemplateIsDate is
        /// false.
        /// </summary>
        bool _userTemplateIsScenarioPlan;

        #region HelpUrl

        public override string HelpUrl
        {
            get { return "https://help.vendor.example/template-tables-04809d33-5269-45a6-a551-947a55584614"; }
        }

        #endregion

        /// <summary>
        /// Edits the template of the table: every template type is offered (the user list folds
        /// the plan/forecast variants into their base type), the time pickers start on the stored
        /// hierarchies and levels, and the columns and rules are read from the template.
        /// </summary>
        public BusinessTableTemplateViewModel(ApplicationContext ctx, Table table) : base(ctx, table)
        {
            EditingObject = table;
            // Builds one entry per enum value, in the enum's defined order, each with a localised
            // caption.
            Templates = Enum.GetOrderedValues<BusinessTableTemplate.PredefinedTypes>()
                .Select(t => new PredfinedTemplate(ctx, t, EnumViewModelHelper.GetLocalCaption(t))).ToList();
            // Drops the four plan/forecast variants; the user picks Ibcs2 or Ibcs4 and the flags
            // choose the variant.
            UserTemplates = Templates.Where(t => t.Value != BusinessTableTemplate.PredefinedTypes.Ibcs2PL && t.Value != BusinessTableTemplate.PredefinedTypes.Ibcs2FC
                && t.Value != BusinessTableTemplate.PredefinedTypes.Ibcs4PL && t.Value != BusinessTableTemplate.PredefinedTypes.Ibcs4FC).ToList();

            ColumnsValidation = new ValidationViewModel();
            RowsValidation = new ValidationViewModel();
            RuleValidation = new ValidationViewModel();
            CalculationValidation = new ValidationViewModel();

            // ApplyTemplate is always enabled; the copy and delete commands read SelectedColumn
            // when they execute and check it with the matching Can method.
            ApplyTemplate = new RelayCommand(_ => OnApplyTemplate());
            CopyColumn = new RelayCommand(_ => OnCopyColumn(SelectedColumn), _ => CanCopyColumn(SelectedColumn));
            DeleteColumn = new RelayCommand(_ => OnDeleteColumn(SelectedColumn), _ => CanDeleteColumn(SelectedColumn));

            Connection conn = table.Report.Connection;
            TimeYearPicker = new HierarchyAndLevelPickerViewModel(ctx, conn) { SelectedHierarchyUniqueName = Template.TimeYearHierarchy, SelectedLevelUniqueName = Template.TimeYearHierarchyYearLevel };
            TimeMonthPicker = new HierarchyAndLevelPickerViewModel(ctx, conn) { SelectedHierarchyUniqueName = Template.TimeMonthHierarchy, SelectedLevelUniqueName = Template.TimeMonthHierarchyYearLevel };
            // The hierarchies count as separate only when a month hierarchy is stored and its
            // hierarchy or level differs from the year one. For example, year H/L1 with month H/L2
            // is separate, and an empty month hierarchy is not.
            TimeHierarchiesSeparate = !Template.TimeMonthHierarchy.IsNullOrEmpty() && (Template.TimeMonthHierarchy != Template.TimeYearHierarchy || Template.TimeMonthHierarchyYearLevel != Template.TimeYearHierarchyYearLevel);
            TimeYearPicker.PropertyChanged += TimeYearPicker_PropertyChanged;
            TimeMonthPicker.PropertyChanged += TimeMonthPicker_PropertyChanged;

            // Falls back to the first template when the stored OriginalTemplate has no matching
            // entry.
            _selectedTemplate = Templates.FirstOrDefault(t => t.Value == Template.OriginalTemplate) ?? Templates[0];
            // Both flags start true, so the setter chain below sees a known state before it
            // derives the user selection from _selectedTemplate.
            _userTemplateIsDate = _userTemplateIsScenarioPlan = true;
            SetupSelectedUserTemplate();
            PopulateColumns();
            PopulateRuleMembers();
            // Keeps the selected-hierarchy flags in step whenever the report revalidates its
            // selected hierarchy.
            Report.PropertyChanged += Report_PropertyChanged;
            SetupSelectedHierarchyPicker();
        }

        public Table Table { get { return (Table)EditingObject; } }

        public BusinessTableTemplate Template { get { return Table.BusinessTableTemplate;} }

        public List<PredfinedTemplate> Templates { get; private set; }
        public List<PredfinedTemplate> UserTemplates { get; private set; }
                
        /// <summary>
        /// Setting this derives the user selection and flags, raises the change, and then moves the
        /// time hierarchies to the axes the new template needs.
        /// </summary>
        public PredfinedTemplate SelectedTemplate
        {
            get
            {
                return _selectedTemplate;
            }
            set
            {
                // This equality check is what stops the recursion with SelectedUserTemplate.
                if (value != SelectedTemplate)
                {
                    _selectedTemplate = value;
                    SetupSelectedUserTemplate();
                    OnPropertyChanged("SelectedTemplate");
                    SetupReportForTemplate();
                }
            }
        }
        /// <summary>
        /// Setting this maps the user type and flags back onto SelectedTemplate.
        /// </summary>
        public PredfinedTemplate SelectedUserTemplate 
        {
            get
            {
                return _selectedUserTemplate;
            }
            set
            {
                if (value != SelectedUserTemplate)
                {
                    _selectedUserTemplate = value;
                    SetupSelectedTemplate();
                    OnPropertyChanged("SelectedUserTemplate");
                }
            }
        }

        public bool UserTemplateIsDate 
        {
            get
            {
                return _userTemplateIsDate;
            }
            set
            {

                if (value != UserTemplateIsDate)
                {
                    _userTemplateIsDate = value;
                    SetupSelectedTemplate();
                    OnPropertyChanged("UserTemplateIsDate");
                    // UserTemplateIsScenario is derived from this flag, so both names are raised.
                    OnPropertyChanged("UserTemplateIsScenario");
                }
            }
        }

        public bool UserTemplateIsScenario
        {
            get
            {
                return !UserTemplateIsDate;
            }
            set
            {
                UserTemplateIsDate = !value;
            }
        }

        /// <summary>
        /// SetupSelectedTemplate runs only when CompareAndUpdate reports a change, which keeps the
        /// mutual updates finite.
        /// </summary>
        public bool UserTemplateIsScenarioPlan
        {
            get
            {
                return _userTemplateIsScenarioPlan;
            }
            set
            {
                if (this.CompareAndUpdate(ref _userTemplateIsScenarioPlan, value, "UserTemplateIsScenarioPlan"))
                {
                    OnPropertyChanged("UserTemplateIsScenarioForecast");
                    SetupSelectedTemplate();
                }
            }
        }

        public bool UserTemplateIsScenarioForecast
        {
            get
            {
                return !UserTemplateIsScenarioPlan;
            }
            set
            {
                UserTemplateIsScenarioPlan = !value;
            }
        }

        /// <summary>
        /// Text for the date or scenario choice; SetupSelectedTemplate raises its change after each
        /// mapping.
        /// </summary>
        public string CompareHint
        {
            get
            {
                if (UserTemplateIsDate)
                {
                    return this.GetString("BusinessTableTemplate_DateCompareHint");
                }
                else if (UserTemplateIsScenario)
                {
                    return this.GetString("BusinessTableTemplate_ScenarioCompareHint");
                }
                return null;
            }
        }

        /// <summary>
        /// Splits SelectedTemplate into a user type and two flags. For example, Ibcs4FC gives Ibcs4
        /// with date false and plan false, while any type other than the four variants maps to
        /// itself with both flags true.
        /// </summary>
        void SetupSelectedUserTemplate()
        {
            BusinessTableTemplate.PredefinedTypes type = SelectedTemplate.Value;
            BusinessTableTemplate.PredefinedTypes userType = type;
            bool dateTemplate = true;
            bool scenarioPlan = true;
            switch (type)
            {
                case BusinessTableTemplate.PredefinedTypes.Ibcs2PL:
                case BusinessTableTemplate.PredefinedTypes.Ibcs2FC:
                    dateTemplate = false;
                    scenarioPlan = (type == BusinessTableTemplate.PredefinedTypes.Ibcs2PL);
                    userType = BusinessTableTemplate.PredefinedTypes.Ibcs2;
                    break;
                case BusinessTableTemplate.PredefinedTypes.Ibcs4PL:
                case BusinessTableTemplate.PredefinedTypes.Ibcs4FC:
                    dateTemplate = false;
                    scenarioPlan = (type == BusinessTableTemplate.PredefinedTypes.Ibcs4PL);
                    userType = BusinessTableTemplate.PredefinedTypes.Ibcs4;
                    break;
            }
            // Assigning this triggers SetupSelectedTemplate, which may change SelectedTemplate
            // before the flags below are set; the flag setters then map back again until nothing
            // changes.
            SelectedUserTemplate = UserTemplates.FirstOrDefault(x => x.Value == userType);

            UserTemplateIsDate = dateTemplate;
            UserTemplateIsScenarioPlan = scenarioPlan;
        }

        /// <summary>
        /// The reverse of SetupSelectedUserTemplate. For Ibcs2, date gives Ibcs2, scenario with
        /// plan gives Ibcs2PL and scenario with forecast gives Ibcs2FC. Every other user type
        /// passes through unchanged.
        /// </summary>
        void SetupSelectedTemplate()
        {
            BusinessTableTemplate.PredefinedTypes type = SelectedUserTemplate.Value;

            switch (type)
            {
                case BusinessTableTemplate.PredefinedTypes.Ibcs2:
                    type = UserTemplateIsDate ? BusinessTableTemplate.PredefinedTypes.Ibcs2 :
                        UserTemplateIsScenarioPlan ? BusinessTableTemplate.PredefinedTypes.Ibcs2PL : 
                        BusinessTableTemplate.PredefinedTypes.Ibcs2FC;
                    break;
                case BusinessTableTemplate.PredefinedTypes.Ibcs4:
                    type = UserTemplateIsDate ? BusinessTableTemplate.PredefinedTypes.Ibcs4 :
                        UserTemplateIsScenarioPlan ? BusinessTableTemplate.PredefinedTypes.Ibcs4PL :
                        BusinessTableTemplate.PredefinedTypes.Ibcs4FC;
                    break;
            }

            // Assigning the same entry is a no-op in the setter, so an unchanged mapping does not
            // recurse.
            SelectedTemplate = Templates.FirstOrDefault(x => x.Value == type);

            OnPropertyChanged("CompareHint");
        }
        
        #region Tabs

        int _selectedTabIndex;
        /// <summary>
        /// Index values of the editor's tabs; the validation methods set SelectedTabIndex to one of
        /// them to show the failing tab.
        /// </summary>
        const int DESIGN_TAB = 0;
        const int CALCULATIONS_TAB = 1;
        const int COLUMNS_TAB = 2;
        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                if (value != SelectedTabIndex)
                {
                    _selectedTabIndex = value;
                    OnPropertyChanged("SelectedTabIndex");
                }
            }
        }

        #endregion

        #region Hierarchy Pickers

        bool _timeHierarchiesSeparate;
        /// <summary>
        /// When false, UpdateLinkedProperties copies the year picker into the month picker before
        /// an apply or accept, and ValidateTimeInfo checks only the year values.
        /// </summary>
        public bool TimeHierarchiesSeparate
        {
            get { return _timeHierarchiesSeparate; }
            set
            {
                if (value != TimeHierarchiesSeparate)
                {
                    _timeHierarchiesSeparate = value;
                    OnPropertyChanged("TimeHierarchiesSeparate");
                }
            }
        }

        public HierarchyAndLevelPickerViewModel TimeYearPicker { get; private set; }
        public HierarchyAndLevelPickerViewModel TimeMonthPicker { get; private set; }

        #endregion
        
        #region Apply Template

        public ICommand ApplyTemplate { get; private set; }

        /// <summary>
        /// Supplies the nested TemplateReportViewModel to the base editor in place of the plain
        /// report view model.
        /// </summary>
        protected override ReportDefinition.ReportViewModel CreateReportViewModel(Report report)
        {
            return new TemplateReportViewModel(Context, report);
        }
        /// <summary>
        /// Adds no members of its own; it exists only as the type this editor creates for its
        /// report.
        /// </summary>
        private class TemplateReportViewModel : ReportDefinition.ReportViewModel
        {
            public TemplateReportViewModel(ApplicationContext ctx, Report report) : base(ctx, report)
            {
            }

        }

        /// <summary>
        /// Rebuilds the column view models from the template and selects the first one, or null
        /// when there are none.
        /// </summary>
        void PopulateColumns()
        {
            Columns = new BusinessTableTemplateColumnViewModelCollection(Context, this);
            SelectedColumn = Columns.FirstOrDefault();
        }

        /// <summary>
        /// Turns a row or column node into a hierarchy name. A dimension resolves to its default
        /// hierarchy through a dimension property, a hierarchy returns its own name, and any other
        /// node type throws.
        /// </summary>
        internal string GetHierarchyUniqueName(OlapNodeViewModel node)
        {
            switch (node.Type)
            {
                case OlapObjectType.Dimension:
                    return DataEngine.GetDimProp(Table.Report.Connection, node.UniqueName, "XL3_DEFAULT_HIERARCHY");
                case OlapObjectType.Hierarchy:
                    return node.UniqueName;
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Brings member columns in line with the row axis so each row hierarchy index has a member
        /// column. Columns for indexes past the row count are removed, and missing indexes are
        /// inserted where the member block sits.
        /// </summary>
        void PopulateRowHierarchyColumns()
        {
            if (Columns.Count == 0)
                return;
            // A new member column gets one empty caption slot for each caption row the other
            // columns have, so every column has the same caption count. It is read before any
            // columns are removed, as the removal may leave none.
            int captionCount = Columns[0].CaptionTemplates.Count;
            // Row hierarchies in axis order; a member column's RowMemberIndex refers to a position
            // in this list.
            List<string> hiersOnRows = Report.Rows.Children.Select(GetHierarchyUniqueName).ToList();

            // Position of the member block before any removal; _lastKnownMemberColumnPosition is
            // used when no member column exists yet.
            int pos = Columns.FindIndex(c => c.IsRowMember);
            if (pos == -1)
                pos = _lastKnownMemberColumnPosition;

            // For example, with 2 row hierarchies, a member column with index 2 is removed and
            // indexes 0 and 1 stay.
            Columns.RemoveAll(c => c.IsRowMember && c.Template.RowMemberIndex >= hiersOnRows.Count);
            
            int lastPos = -1;
            // Finds the last member column left after the removal.
            for (int i = 0; i < Columns.Count; i++)
            {
                if (Columns[i].IsRowMember)
                    lastPos = i;
            }

            // New member columns go right after the last remaining member column. If none remain,
            // the old block position is kept so columns added later land in the same place. For
            // example, [M0, M1, V] gives 2.
            _lastKnownMemberColumnPosition = lastPos == -1 ? pos : lastPos + 1;

            Connection conn = Table.Report.Connection;
            // The controller only supplies new member columns here; it is not asked to regenerate
            // the template.
            var tempController = new BusinessTableTemplateController(DataEngine, Workbook, Template);

            for (int i = 0; i < hiersOnRows.Count; i++)
            {
                // Adds a column only for an index that has none, so existing member columns keep
                // their settings.
                if (!Columns.Any(col => col.IsRowMember && col.Template.RowMemberIndex == i))
                {
                    BusinessTableTemplateColumn memberColumn =
                        tempController.CreateMemberColumn(conn, new string[captionCount], i);
                    Columns.Insert(_lastKnownMemberColumnPosition, memberColumn);
                }
            }
            // Captions are refreshed after insertion, since the set of row hierarchies may have
            // changed.
            foreach (var c in Columns.Where(c => c.IsRowMember))
            {
                c.UpdateCaption();
            }
        }

        /// <summary>
        /// Insert position for member columns, kept across calls so it survives a row axis that was
        /// emptied.
        /// </summary>
        private int _lastKnownMemberColumnPosition;

        /// <summary>
        /// Runs after SelectedTemplate changes: it places the year hierarchy, then the month
        /// hierarchy, then sets an information-level column warning when the column count does not
        /// fit.
        /// </summary>
        void SetupReportForTemplate()
        {
            SetupTimeHierarchyForTemplate(Template.TimeYearHierarchy, "year");
            SetupTimeHierarchyForTemplate(Template.TimeMonthHierarchy, "month");
            ValidateAutoSetup();
        }

        /// <summary>
        /// Moves one time hierarchy to the axis the selected template needs. A null name does
        /// nothing, and a name the report cannot find is logged and ignored. With template None the
        /// target stays Filters, so a hierarchy on the rows or columns is moved to Filters.
        /// </summary>
        void SetupTimeHierarchyForTemplate(string hierUN, string type)
        {
            if (hierUN == null)
            {
                return;
            }

            Dimension dim;
            // FindDimension can throw for a hierarchy no longer in the report, so a failure is
            // caught and logged instead of being raised.
            try
            {
                dim = Table.Report.FindDimension(hierUN);
            }
            catch
            {
                Logger.Error("{caller} Could not find {hier}", "SetupTimeHierarchyForTemplate", hierUN);
                return;
            }

            // Defaults used when no branch below changes them; dragNodes stays empty, so the move
            // only removes the dimension and places it on correctAxis.
            Axes correctAxis = Axes.Filters;
            string scenarioHierarchy = null;
            var dragNodes = new List<DragDropOlapNode>();
            
            // For a labelled time hierarchy, Columns is kept and Rows is left alone; otherwise
            // Filters becomes Unused and any other axis is kept.
            if (SelectedTemplate.Value != BusinessTableTemplate.PredefinedTypes.None)
            {
                // Time hierarchy, and the selected template requires explicit labels
                if ((type == "year" && SelectedTemplate.HasCurrentYear) || (type == "month" && SelectedTemplate.HasCurrentMonth))
                {
                    if (dim.Dimensions.Axis.ID == Axes.Columns)
                    {
                        // If it's a time hierarchy on the columns, leave it there
                        correctAxis = Axes.Columns;
                    }
                    else if (dim.Dimensions.Axis.ID != Axes.Rows)
                    {
                        // It's not on either axis. Put it on the columns. 
                        correctAxis = Axes.Columns;
                        // The first column hierarchy, if there is one, is passed along with the
                        // move; with no column hierarchies null is passed.
                        scenarioHierarchy = Report.Columns.Children.Count == 0 ? null : GetHierarchyUniqueName(Report.Columns.Children[0]);
                    }
                }
                else if (dim.Dimensions.Axis.ID == Axes.Filters)
                {
                    // Slicer is not a suitable place for it!
                    correctAxis = Axes.Unused;
                }
                else
                {
                    // As a last resort, leave it where it currently is. 
                    correctAxis = dim.Dimensions.Axis.ID;
                }
            }
            // A move is requested only when the axis differs, so a repeat call with nothing to
            // change does nothing.
            if (dim.Dimensions.Axis.ID != correctAxis)
            {
                var removes = new List<string>() { dim.UniqueName };
                OnMoveHierarchies(new AxisViewModel.MoveObjectsEventArgs(removes, dragNodes, scenarioHierarchy, correctAxis, false));
            }
        }

        #region Hierarchy Pickers

        /// <summary>
        /// Writes picker changes into the template. A new level list rereads the template metadata
        /// from the report, then selects the level the metadata stored.
        /// </summary>
        void TimeYearPicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "SelectedHierarchyUniqueName":
                    Template.TimeYearHierarchy = TimeYearPicker.SelectedHierarchyUniqueName;
                    break;
                case "SelectedLevelUniqueName":
                    Template.TimeYearHierarchyYearLevel = TimeYearPicker.SelectedLevelUniqueName;
                    break;
                // InitialiseTemplateMetadata may reset TimeYearHierarchyYearLevel, so the picker
                // is set from the template afterwards.
                case "Levels":
                    new BusinessTableTemplateController(DataEngine, Workbook, Template).InitialiseTemplateMetadata(Table.Report);
                    TimeYearPicker.SelectedLevelUniqueName = Template.TimeYearHierarchyYearLevel;
                    break;
            }
        }
        
        void TimeMonthPicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "SelectedHierarchyUniqueName":
                    Template.TimeMonthHierarchy = TimeMonthPicker.SelectedHierarchyUniqueName;
                    break;
                case "SelectedLevelUniqueName":
                    Template.TimeMonthHierarchyYearLevel = TimeMonthPicker.SelectedLevelUniqueName;
                    break;
                case "Levels":
                    new BusinessTableTemplateController(DataEngine, Workbook, Template).InitialiseTemplateMetadata(Table.Report);
                    TimeMonthPicker.SelectedLevelUniqueName = Template.TimeMonthHierarchyYearLevel;
                    break;
            }
        }

        /// <summary>
        /// Only the revalidated selected hierarchy is of interest; other report changes are
        /// ignored.
        /// </summary>
        private void Report_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ValidatedSelectedHierarchy")
                SetupSelectedHierarchyPicker();
        }

        /// <summary>
        /// Classifies the report's selected hierarchy by its place on the column axis. When it is
        /// not on the columns only IsSelectedHierarchyOnColumns changes, and the other three flags
        /// keep their last values.
        /// </summary>
        internal void SetupSelectedHierarchyPicker()
        {
            string selectedHierUn = Report.ValidatedSelectedHierarchy?.Hierarchy?.UniqueName;
            if (selectedHierUn == null)
            {
                IsSelectedHierarchyOnColumns = false;
            }
            else
            { 
                IsSelectedHierarchyOnColumns = Report.Report.WhichAxis(selectedHierUn) == Axes.Columns;
            }

            // With a date hierarchy, the second last column hierarchy is time and the last is
            // scenario. With 3 column hierarchies, position 1 is time, 2 is scenario and 0 is a
            // column value.
            if (IsSelectedHierarchyOnColumns)
            {
                DimensionCollection cols = Report.Report.Axes[Axes.Columns].Dimensions;
                var pos = cols.FindIndex(d => d.UniqueName == selectedHierUn);
                
                if (SelectedTemplate.HasDateHierarchy)
                {
                    // With fewer than 2 column hierarchies, position 0 counts as time; position 1
                    // cannot occur, so scenario stays false.
                    IsSelectedHierarchyTime = cols.Count < 2 ? pos == 0 : pos == cols.Count - 2;
                    IsSelectedHierarchyScenario = cols.Count < 2 ? pos == 1 : pos == cols.Count - 1;
                }
                else
                {
                    IsSelectedHierarchyTime = false;
                    // Without a date hierarchy, only the last column hierarchy is scenario and
                    // none is time.
                    IsSelectedHierarchyScenario = pos == cols.Count - 1;
                }
                // Anything that is neither time nor scenario is a plain column value.
                IsSelectedHierarchyColumnValue = !IsSelectedHierarchyTime && !IsSelectedHierarchyScenario;
            }
        }

        bool _isSelectedHierarchyOnColumns = false;
        public bool IsSelectedHierarchyOnColumns
        {
            get
            {
                return _isSelectedHierarchyOnColumns;
            }
            set
            {
                if (value != IsSelectedHierarchyOnColumns)
                {
                    _isSelectedHierarchyOnColumns = value;
                    OnPropertyChanged("IsSelectedHierarchyOnColumns");
                }
            }
        }

        bool _isSelectedHierarchyTime = false;
        public bool IsSelectedHierarchyTime
        {
            get
            {
                return _isSelectedHierarchyTime;
            }
            set
            {
                if (value != IsSelectedHierarchyTime)
                {
                    _isSelectedHierarchyTime = value;
                    OnPropertyChanged("IsSelectedHierarchyTime");
                }
            }
        }

        bool _isSelectedHierarchyScenario = false;
        public bool IsSelectedHierarchyScenario
        {
            get
            {
                return _isSelectedHierarchyScenario;
            }
            set
            {
                if (value != IsSelectedHierarchyScenario)
                {
                    _isSelectedHierarchyScenario = value;
                    OnPropertyChanged("IsSelectedHierarchyScenario");
                }
            }
        }

        bool _isSelectedHierarchyColumnValue = false;
        public bool IsSelectedHierarchyColumnValue
        {
            get
            {
                return _isSelectedHierarchyColumnValue;
            }
            set
            {
                if (value != IsSelectedHierarchyColumnValue)
                {
                    _isSelectedHierarchyColumnValue = value;
                    OnPropertyChanged("IsSelectedHierarchyColumnValue");
                }
            }
        }

        #endregion

        #endregion
        
        #region Columns

        #region Columns

        BusinessTableTemplateColumnViewModelCollection _columns;
        public BusinessTableTemplateColumnViewModelCollection Columns
        {
            get
            {
                return _columns;
            }
            private set
            {
                if (value != Columns)
                {
                    _columns = value;
                    OnPropertyChanged("Columns");
                }
            }
        }

        BusinessTableTemplateColumnViewModel _selectedColumn;
        /// <summary>
        /// The setter clears IsSelected on the old column and sets it on the new one, so at most
        /// one column carries the flag from this setter.
        /// </summary>
        public BusinessTableTemplateColumnViewModel SelectedColumn
        {
            get
            {
                return _selectedColumn;
            }
            set
            {
                if (value != SelectedColumn)
                {
                    if (SelectedColumn != null)
                        SelectedColumn.IsSelected = false;
                    _selectedColumn = value;
                    if (SelectedColumn != null)
                        SelectedColumn.IsSelected = true;
                    OnPropertyChanged("SelectedColumn");
                }
            }
        }

        #endregion
        
        #region Copy, Delete, and Navigate
        
        /// <summary>
        /// Moves the selection by offset, for example -1 or +1. An index outside the list, such as
        /// -1 from the first column, leaves the selection as it is, and with no selection it does
        /// nothing.
        /// </summary>
        public void SetSelectedColumn(int offset)
        {
            if (SelectedColumn == null)
                return;
            int index = Columns.IndexOf(SelectedColumn) + offset;
            if (index > -1 && index < Columns.Count)
            {
                SelectedColumn = Columns[index];
            }
        }

        public ICommand CopyColumn { get; }

        public ICommand DeleteColumn { get; }

        #endregion

        #endregion
        
        #region Validation

        /// <summary>
        /// One validation view model per area. ClearValidation resets all four at the start of an
        /// apply or accept.
        /// </summary>
        public ValidationViewModel ColumnsValidation { get; private set; }
        public ValidationViewModel RowsValidation { get; private set; }
        public ValidationViewModel RuleValidation { get; private set; }
        public ValidationViewModel CalculationValidation { get; private set; }
        /// <summary>
        /// State set by every hard failure; ValidateAutoSetup downgrades the column check to
        /// Information.
        /// </summary>
        private const ValidationViewModel.States ValidationFailedState = ValidationViewModel.States.Error;

        void ClearValidation()
        {
            ColumnsValidation.Clear();
            RowsValidation.Clear();
            RuleValidation.Clear();
            CalculationValidation.Clear();
        }

        #endregion

        #region Operational Methods

        #region Property values

        /// <summary>
        /// Rule pickers for the scenario members (actual, plan, forecast) and for the current-year
        /// and future-month labels. PopulateRuleMembers replaces them when their column hierarchy
        /// changes.
        /// </summary>
        RuleSelection _actualRule;
        RuleSelection _planRule;
        RuleSelection _forecastRule;
        RuleSelection _currentYearRule;
        /// <summary>
        /// Passed to the controller as the current-year count when columns are generated.
        /// </summary>
        int _currentYearCount;
        RuleSelection _currentMonthRule;

        public RuleSelection ActualRule
        {
            get { return _actualRule; }
            set
            {
                if (value != ActualRule)
                {
                    _actualRule = value;
                    OnPropertyChanged("ActualRule");
                }
            }
        }
        public RuleSelection PlanRule
        {
            get { return _planRule; }
            set
            {
                if (value != PlanRule)
                {
                    _planRule = value;
                    OnPropertyChanged("PlanRule");
                }
            }
        }
        public RuleSelection ForecastRule
        {
            get { return _forecastRule; }
            set
            {
                if (value != ForecastRule)
                {
                    _forecastRule = value;
                    OnPropertyChanged("ForecastRule");
                }
            }
        }
        public RuleSelection CurrentYearRule
        {
            get { return _currentYearRule; }
            set
            {
                if (value != CurrentYearRule)
                {
                    _currentYearRule = value;
                    OnPropertyChanged("CurrentYearRule");
                }
            }
        }
        public int CurrentYearCount 
        {
            get { return _currentYearCount; }
            set
            {
                if (value != CurrentYearCount)
                {
                    _currentYearCount = value;
                    OnPropertyChanged("CurrentYearCount");
                }
            }
        }
        public RuleSelection CurrentMonthRule
        {
            get { return _currentMonthRule; }
            set
            {
                if (value != CurrentMonthRule)
                {
                    _currentMonthRule = value;
                    OnPropertyChanged("CurrentMonthRule");
                }
            }
        }

        /// <summary>
        /// Yields all five rules in fixed order, including nulls; GetRuleSelections skips the
        /// nulls.
        /// </summary>
        IEnumerable<RuleSelection> AllRules
        {
            get
            {
                yield return ActualRule;
                yield return PlanRule;
                yield return ForecastRule;
                yield return CurrentYearRule;
                yield return CurrentMonthRule;
            }
        }

        #endregion

        /// <summary>
        /// Binds the rule pickers to the column axis. The last column hierarchy holds the scenario
        /// members, and the second last holds the year members, or the same hierarchy when only one
        /// exists. With no column hierarchies the current rules are kept.
        /// </summary>
        void PopulateRuleMembers()
        {
            Connection conn = Report.Report.Connection;
            Axis colAxis = Report.Report.Axes[Axes.Columns];
            var hier = colAxis.Dimensions.LastOrDefault();
            if (hier == null)
                return;

            string existingActualRuleHierUN = ActualRule?.SelectedPickerMember?.HierarchyUniqueName;
            // Rules are rebuilt only when their hierarchy differs from the one the actual rule
            // points at, so picks on an unchanged hierarchy survive an axis update.
            if (hier.UniqueName != existingActualRuleHierUN)   // The hierarchy has changed
            {
                ActualRule = new RuleSelection(Context, conn, RuleTypes.Actual, hier.UniqueName, Template.RuleSelections);
                PlanRule = new RuleSelection(Context, conn, RuleTypes.Plan, hier.UniqueName, Template.RuleSelections);
                ForecastRule = new RuleSelection(Context, conn, RuleTypes.Forecast, hier.UniqueName, Template.RuleSelections);
            }
            
            // For example, with columns [Time, Scenario], yearHier is Time and hier is Scenario;
            // with [Scenario] both are Scenario.
            var yearHier = colAxis.Dimensions.Count > 1 ? colAxis.Dimensions[colAxis.Dimensions.Count - 2] : hier;
            string existingCurrentYearRuleHierUN = CurrentYearRule?.SelectedPickerMember?.HierarchyUniqueName;
            if (yearHier.UniqueName != existingCurrentYearRuleHierUN)
            {
                CurrentYearRule = new RuleSelection(Context, conn, RuleTypes.Current, yearHier.UniqueName, Template.RuleSelections);
                CurrentMonthRule = new RuleSelection(Context, conn, RuleTypes.FutureMonth, yearHier.UniqueName, Template.RuleSelections);
            }
        }
        
        #endregion
        
        #region Initialisation

        /// <summary>
        /// Hides named sets and aggregate measure columns in member pickers built for this
        /// template.
        /// </summary>
        internal static void SetMemberPickerOptions(OlapNodeOptions options)
        {
            options.HierarchiesShowNamedSets = false;
            options.MeasuresShowAggregateColumns = false;
        }
        
        /// <summary>
        /// Forwards to the member-picker overload using the slice's picker.
        /// </summary>
        internal static Dimension CreateSliceDimension(DataEngine de, Connection conn, HierarchySliceViewModel sliceHier)
        {
            return CreateSliceDimension(de, conn, sliceHier.MemberPicker);
        }
        /// <summary>
        /// Builds a dimension holding one selection from the picker: the picker's range, the chosen
        /// member, or the hierarchy's default member when none is chosen. Returns null when the
        /// picker has no hierarchy.
        /// </summary>
        internal static Dimension CreateSliceDimension(DataEngine de, Connection conn, MemberPickerViewModel memPicker)
        {
            if (memPicker.HierarchyUniqueName.IsNullOrEmpty())
                return null;

            var dim = de.InitDimension(conn, memPicker.HierarchyUniqueName);

            SelectionItem selItem;
            if (memPicker.UseRange)
            {
                selItem = new RangeSelectionItem(memPicker.Range);
            }
            else
            {
                string memUN = memPicker.SelectedUniqueName;
                // A null pick falls back to the hierarchy's default member, so the slice always
                // holds a member.
                if (memUN == null)
                    memUN = de.GetHierProp(conn, memPicker.HierarchyUniqueName, "DEFAULT_MEMBER");
                selItem = de.InitMember(conn, memUN);
            }

            // A range picker and a single member are both stored as one selection at index 0;
            // GetSelection reads only the first selection.
            dim.MemberSelections.Add(new MemberSelection(selItem, MemberSelectionType.Range, 0));
            
            return dim;
        }
        
        /// <summary>
        /// Builds a selection per hierarchy name for a cube slice. For each name it uses the slice
        /// view model's entry if present, otherwise a dimension of the same name from
        /// previousDimensions, otherwise a new dimension. Duplicate names throw from ToDictionary.
        /// </summary>
        internal static Dictionary<string, IVariable<string>> GetSlice(DataEngine de, Connection conn, IEnumerable<string> hiers,
            CubeSliceViewModel existingSlice, DimensionCollection previousDimensions)
        {
            var existing = existingSlice?.ToArray();
            // A fresh dimension from InitDimension has no selection of its own here, so
            // GetSelection returns null for it unless the engine adds one.
            return hiers.Select(h => existing?.FirstOrDefault(d => d.Hierarchy == h) is var hiersel && hiersel != null ? 
                CreateSliceDimension(de, conn, hiersel) : 
                previousDimensions.FirstOrDefault(d => d.UniqueName == h) is var oldhier && oldhier != null ? oldhier : de.InitDimension(conn, h))
                    .ToDictionary(d => d.UniqueName, d => GetSelection(d));
        }
        
        /// <summary>
        /// Turns the first member selection into a variable: a range becomes a range variable, a
        /// member becomes its unique name, and no selection gives null.
        /// </summary>
        internal static IVariable<string> GetSelection(Dimension dim)
        {
            var oldsel = dim.MemberSelections.FirstOrDefault();
            if (oldsel == null)
                return null;
            if (oldsel.Item is RangeSelectionItem rsio)
                return new StringRangeVariable(rsio.Range);
            return new StringVariable(oldsel.Item.UniqueName);
        }

        #endregion

        #region Validation and Sanity Checking

        /// <summary>
        /// True when the selected type differs from the one the columns were generated for, or the
        /// rule selections differ in keys or XML. For example, stored {Actual, Plan} and current
        /// {Actual} differ in count, so a reapply is required.
        /// </summary>
        bool IsTemplateApplyRequired
        {
            get
            {
                if (Template.OriginalTemplate != SelectedTemplate.Value)
                    return true;

                Dictionary<RuleTypes, BusinessTableTemplateRuleSelection> origRules = Template.RuleSelections;
                Dictionary<RuleTypes, BusinessTableTemplateRuleSelection> newRuleSelections = GetRuleSelections();

                // The key check runs before the XML lookup, so the indexer cannot miss a key.
                if (origRules.Count != newRuleSelections.Count || origRules.Keys.Any(k => !newRuleSelections.ContainsKey(k)) || 
                    origRules.Any(kvp => kvp.Value.Xml != newRuleSelections[kvp.Key].Xml))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Command handler; it reports the number of generated columns on success.
        /// </summary>
        void OnApplyTemplate()
        {
            TryApplyTemplate(true);
        }
        
        /// <summary>
        /// Generates the template columns from the current settings. The checks run in the order
        /// columns, rows, time info, then rules, and each failure sets its message and tab and
        /// returns false before anything changes. Only after all pass is the template type and rule
        /// set overwritten.
        /// </summary>
        bool TryApplyTemplate(bool messageOnSuccess)
        {
            // Clears all four areas so only failures from this attempt are shown.
            ClearValidation();

            if (!ValidateColumnHierarchies())
                return false;
            if (!ValidateRowHierarchies())
                return false;
            if (!ValidateTimeInfo())
                return false;
            
            // The month picker is synced before the hierarchies are read, so a shared time
            // hierarchy is used for both.
            UpdateLinkedProperties();

            // ValidateColumnHierarchies has already confirmed the expected count, so the last
            // column hierarchy is the scenario.
            var cubeCols = Table.Report.Axes[Axes.Columns].Dimensions;
            var scenarioColumn = cubeCols.LastOrDefault();
            Dimension actualHierarchy, planHierarchy; 

            // Templates with current-year labels take the first column hierarchy as actual, those
            // with current-month labels take it as plan, and others look both up from the stored
            // time hierarchies.
            if (SelectedTemplate.HasCurrentYear)
            {
                actualHierarchy = cubeCols.FirstOrDefault();
                planHierarchy = null;
            }
            else if (SelectedTemplate.HasCurrentMonth)
            {
                planHierarchy = cubeCols.FirstOrDefault();
                actualHierarchy = null;
            }
            else
            {
                actualHierarchy = Table.Report.FindDimension(Template.TimeYearHierarchy);
                planHierarchy = Table.Report.FindDimension(Template.TimeMonthHierarchy);
            }

            // Read once so the check and the generation use the same selections.
            Dictionary<RuleTypes, BusinessTableTemplateRuleSelection> currRules = GetRuleSelections();
            int currentYearCount = CurrentYearCount;

            // If any of the rules are not provided, show an error
            bool ruleError = (SelectedTemplate.HasActual && !HasRule(ActualRule.Type, currRules)) ||
                             (SelectedTemplate.HasPlan && !HasRule(PlanRule.Type, currRules)) ||
                             (SelectedTemplate.HasForecast && !HasRule(ForecastRule.Type, currRules));
            bool labelError = (SelectedTemplate.HasCurrentYear && !HasRule(CurrentYearRule.Type, currRules)) ||
                           (SelectedTemplate.HasCurrentMonth && !HasRule(CurrentMonthRule.Type, currRules));
            
            // A missing rule selects the scenario hierarchy, and a missing label selects the time
            // hierarchy, so the user lands on the hierarchy to fix.
            if (ruleError || labelError)
            {
                RuleValidation.State = ValidationFailedState;
                RuleValidation.Message = this.GetString("BusinessTableTemplateRuleMissing");
                SelectedTabIndex = DESIGN_TAB;
                DimensionSelected((ruleError ? scenarioColumn : actualHierarchy ?? planHierarchy)?.UniqueName);
                return false;
            }

            // Generation needs the row count so it can make one member column per row hierarchy.
            new BusinessTableTemplateController(DataEngine, Workbook, Template).
                InitialiseTemplateColumns(SelectedTemplate.Value, Table.Report.Connection, actualHierarchy, planHierarchy, 
                    scenarioColumn, currRules, Report.Rows.Children.Count, currentYearCount);

            // The view models are rebuilt from the columns just generated.
            PopulateColumns();
            ApplyTemplateStyles(SelectedTemplate);
            Template.OriginalTemplate = SelectedTemplate.Value;

            // The stored rules are replaced wholesale, so rule types no longer in use are dropped.
            Template.RuleSelections.Clear();
            currRules.Where(kvp => kvp.Value != null).ForEach(kvp => Template.RuleSelections.Add(kvp.Key, kvp.Value));

            if (messageOnSuccess)
            {
                FormExtensions.MessageBox(String.Format(
                    this.GetString("BusinessTableTemplateColumnsGenerated"), Template.Columns.Count), null, false, MessageBoxImage.None);
            }
            return true;
        }

        /// <summary>
        /// Collects each non-null rule's selection keyed by its type and drops entries whose
        /// selection is null, so a missing key means no usable pick.
        /// </summary>
        private Dictionary<RuleTypes, BusinessTableTemplateRuleSelection> GetRuleSelections()
        {
            Connection conn = Table.Report.Connection;
            Dictionary<RuleTypes, BusinessTableTemplateRuleSelection> currRules = AllRules.Where(r => r != null).ToDictionary(r => r.Type, r => r.GetSelectionAndSlice(conn));
            currRules.RemoveAllByValue(v => v == null);
            return currRules;
        }

        /// <summary>
        /// Makes the month picker mirror the year picker when time hierarchies are not separate.
        /// The picker's PropertyChanged handler copies the values into the template.
        /// </summary>
        void UpdateLinkedProperties()
        {
            if (!TimeHierarchiesSeparate)
            {
                TimeMonthPicker.SelectedHierarchyUniqueName = TimeYearPicker.SelectedHierarchyUniqueName;
                TimeMonthPicker.SelectedLevelUniqueName = TimeYearPicker.SelectedLevelUniqueName;
            }
        }

        /// <summary>
        /// Only the account indicator is taken from the template type.
        /// </summary>
        private void ApplyTemplateStyles(PredfinedTemplate templateType)
        {
            Template.ShowAccountIndicator = templateType.ShowAccountIndicator;
        }

        /// <summary>
        /// A rule counts only when the key exists and both the selection and its item are non-null.
        /// </summary>
        static bool HasRule(RuleTypes ruleType, Dictionary<RuleTypes, BusinessTableTemplateRuleSelection> ruleSelections)
        {
            return ruleSelections.TryGetValue(ruleType, out BusinessTableTemplateRuleSelection sel) && sel != null && sel.Item != null;
        }

        /// <summary>
        /// Runs after a template change and uses the column check as a hint: a mismatch keeps its
        /// message and tab but shows as information, not as an error.
        /// </summary>
        bool ValidateAutoSetup()
        {
            ColumnsValidation.Clear();
            if (!ValidateColumnHierarchies())
            {
                ColumnsValidation.State = ValidationViewModel.States.Information;
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Requires a year hierarchy and level, and a month hierarchy and level as well when they
        /// are separate. On failure it shows the calculations tab.
        /// </summary>
        bool ValidateTimeInfo()
        {
            if (Template.TimeYearHierarchy.IsNullOrEmpty() || 
                Template.TimeYearHierarchyYearLevel.IsNullOrEmpty() ||
                (TimeHierarchiesSeparate && (Template.TimeMonthHierarchy.IsNullOrEmpty() || Template.TimeMonthHierarchyYearLevel.IsNullOrEmpty())))
            {
                CalculationValidation.State = ValidationFailedState;
                CalculationValidation.Message = this.GetString("BusinessTableTemplateCalculationMissing"); 
                SelectedTabIndex = CALCULATIONS_TAB;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requires exactly one column hierarchy, or two when the template has a date hierarchy.
        /// For example, a date template with 3 column hierarchies fails with a count of 2 and lists
        /// the expected types.
        /// </summary>
        bool ValidateColumnHierarchies()
        {
            int reqColAxisHierCount = 1;
            if (SelectedTemplate.HasDateHierarchy)
                reqColAxisHierCount++;

            if (Table.Report.Axes[Axes.Columns].Dimensions.Count != reqColAxisHierCount)
            {
                // Builds a bracketed list such as "(Time, Scenario)" from the template's needs;
                // with neither need it is "()".
                string dimListSep = "";
                string dimList = "(";
                if (SelectedTemplate.HasDateHierarchy)
                {
                    dimList += dimListSep + this.GetString("BusinessTableTemplateHierarchyType_Time");
                    dimListSep = ", ";
                }
                if (SelectedTemplate.HasScenarioHierarchy)
                {
                    dimList += dimListSep + this.GetString("BusinessTableTemplateHierarchyType_Scenario");
                    dimListSep = ", ";
                }
                dimList += ")";

                ColumnsValidation.State = ValidationFailedState;
                ColumnsValidation.Message = String.Format(
                    this.GetString("BusinessTableTemplateColumnHierarchiesIncorrectCount"), reqColAxisHierCount) + "\n"
                    + dimList;
                SelectedTabIndex = DESIGN_TAB;
                
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fails when the row axis is empty, since member columns are made per row hierarchy.
        /// </summary>
        bool ValidateRowHierarchies()
        {
            if (Report.Rows.Children.Count == 0)
            {
                RowsValidation.State = ValidationFailedState;
                RowsValidation.Message = this.GetString("BusinessTableTemplateNoRowHierarchies");
                SelectedTabIndex = DESIGN_TAB;
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Member columns cannot be copied because each row hierarchy index has one member column
        /// kept by PopulateRowHierarchyColumns.
        /// </summary>
        internal bool CanCopyColumn(BusinessTableTemplateColumnViewModel column)
        {
            if (column == null)
                return false;

            if (column.IsRowMember)
                return false;
            return true;
        }

        /// <summary>
        /// Puts a copy of the column straight after it and selects the copy.
        /// </summary>
        internal void OnCopyColumn(BusinessTableTemplateColumnViewModel column)
        {
            if (!CanCopyColumn(column))
                return;
            int i = Columns.IndexOf(column) + 1;
            Columns.Insert(i, SerialisableObject.Clone(column.Template));
            SelectedColumn = Columns[i];
        }

        /// <summary>
        /// Keeps at least one member column for each row member value. For example, two columns
        /// sharing a value may each be deleted, but the last one left may not.
        /// </summary>
        internal bool CanDeleteColumn(BusinessTableTemplateColumnViewModel column)
        {
            if (column == null)
                return false;

            if (column.IsRowMember)
            {
                int countOfSameType = Columns.Where(c => c.IsRowMember && c.SelectedRowMember.Value == column.SelectedRowMember.Value).Count();
                if (countOfSameType == 1)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Asks for confirmation and then removes the column. The DeleteColumn command checks
        /// CanDeleteColumn before calling this.
        /// </summary>
        internal void OnDeleteColumn(BusinessTableTemplateColumnViewModel column)
        {
            if (column == null)
                return;

            if (!FormExtensions.MessageBox(this.GetString("DeleteColumn"), null, true, MessageBoxImage.None).GetValueOrDefault(false))
                return;

            // Only a selected column moves the selection; removing another column leaves the
            // selection as it is.
            int i = (column == SelectedColumn) ? Columns.IndexOf(column) : -1;

            Columns.Remove(column);
            // The selection moves to the column that takes the old index, or to the new last
            // column. For example, deleting index 2 of 3 selects index 1, and deleting the only
            // column leaves the old selection unchanged.
            if (i > -1)
            {
                if (i >= Columns.Count)
                    i = Columns.Count - 1;
                if (i > -1)
                {
                    SelectedColumn = Columns[i];
                }
            }
        }
        #endregion

        #region Edit Methods

        /// <summary>
        /// Commits the edit only after every check passes; any failure returns without calling the
        /// base, so the editor stays open with the error shown.
        /// </summary>
        public override void AcceptEdit()
        {
            ClearValidation();
            UpdateLinkedProperties();
            bool regenerate = false;
            // With no columns there is nothing to keep, so the template is generated without
            // asking.
            if (Columns.Count == 0)
            {
                regenerate = true;
            }
            else if (IsTemplateApplyRequired)
            {
                // Yes regenerates, No keeps the current columns, and Cancel (no value) leaves the
                // editor open.
                var choice = FormExtensions.MessageBox(this.GetString("BusinessTableTemplateReapplyTemplate"), null, MessageBoxButton.YesNoCancel, MessageBoxImage.None);
                if (choice.GetValueOrDefault(false))
                {
                    regenerate = true;
                }
                else if (!choice.HasValue)  // Cancelled
                {
                    return;
                }
            }
            // Generation is silent here, and a failed apply stops the accept.
            if (regenerate)
            {
                if (!TryApplyTemplate(false))
                    return;
            }
            // If still no columns show an error to the user and abort the insert
            if (Columns.Count == 0)
            {
                // Set when generation produced no columns or the user declined to regenerate.
                ColumnsValidation.State = ValidationFailedState;
                ColumnsValidation.Message = this.GetString("BusinessTableTemplateNoColumns");
                SelectedTabIndex = DESIGN_TAB;
                return;
            }

            // Runs even when no regeneration happened, because the row axis may have been emptied
            // since.
            if (!ValidateRowHierarchies())
                return;

            // Time info is required only when an MDX expression column has a part with a
            // calculation type.
            if (Columns.Where(col => col.Template.Type == BusinessTableTemplateColumn.Types.MdxExpression).
                SelectMany<BusinessTableTemplateColumnViewModel, BusinessTableTemplateColumnExpressionPartViewModel, BusinessTableTemplateColumnExpressionPartViewModel>
                    (col => col.ExpressionParts, (col, expr) => expr)
                .Any(part => part.SelectedCalculationType.Value.HasValue))
            {
                // If there are any expression parts with a calculation type then ensure the time info has been provided

                if (!ValidateTimeInfo())
                    return;
            }
            // Each column commits before the base accept, so the table is saved with the edited
            // columns.
            foreach (BusinessTableTemplateColumnViewModel col in Columns)
            {
                col.AcceptEdit();
            }
            // Reached only when every check above has passed.
            base.AcceptEdit();
        }
        
        /// <summary>
        /// Undoes the edit on the table, then brings the query and template back in line with the
        /// saved template.
        /// </summary>
        public override void CancelEdit()
        {
            base.CancelEdit();

            // Ensure we're working with the original Template saved
            Workbook.UpdateConnection(Table.Query);

            // The query is rebuilt before the template, so RebuildTemplate works from the restored
            // query.
            DataEngine.RebuildQuery(Table.Query);

            Connection conn = Table.Report.Connection;
            // A fresh controller rebuilds the template from the restored query on the report's
            // connection.
            new BusinessTableTemplateController(DataEngine, Workbook, Table.BusinessTableTemplate).RebuildTemplate(conn);

            // Restores captions by position up to the shorter list. For example, 5 view models and
            // 3 template columns restore only the first 3.
            for (int i = 0; i < Columns.Count && i < Table.BusinessTableTemplate.Columns.Count; i++)
            {
                this.Table.BusinessTableTemplate.Columns[i].Captions = Columns[i].OriginalCaptions;
            }
        }

        /// <summary>
        /// Returns true for this editor, which the base reads when a dimension is selected on an
        /// empty hierarchy.
        /// </summary>
        protected override bool AllowDimensionSelectedOnEmptyHierarchy
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Column changes reslice every column and refresh the rule pickers, row changes resync the
        /// member columns, and the base handles the update last.
        /// </summary>
        internal override void OnAxisUpdated(Axes axis)
        {
            switch (axis)
            {
                case Axes.Columns:
                    // Each column reslices against the new column hierarchies before the rule
                    // pickers are rebuilt.
                    foreach (BusinessTableTemplateColumnViewModel c in Columns)
                        c.SetColumnSlice();
                    PopulateRuleMembers();
                    break;
                // Adds or removes member columns so each row hierarchy has one.
                case Axes.Rows:
                    PopulateRowHierarchyColumns();
                    break;
            }
            // Runs after the template's own updates.
            base.OnAxisUpdated(axis);
        }
        #endregion
    }
}
