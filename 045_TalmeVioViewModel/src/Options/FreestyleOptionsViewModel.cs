/*
 * Edits the settings of a freestyle report for an options dialog. Most properties read and write
 * straight through to the report or its axes and raise change notifications, including for the
 * flags that depend on them. The constructor builds the axis wrappers, the connection list, the
 * per-hierarchy member-property choices, the writeback options and the commands, and finally loads
 * the query text. Member-property choices are kept in HierarchyMemberPropertyToRender items and
 * only copied into the report's MemberPropertiesToRender dictionary by AcceptEdit. CancelEdit
 * reverts the writeback options, runs the base cancel, then hands the report back to the
 * workbook's UpdateConnection.
 */
using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;

using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Resources;
using TalmeVio.Data.Access;
using TalmeVio.Collections;
using Newtonsoft.Json.Linq;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.ViewModel.Options
{
    public class FreestyleOptionsViewModel : ObjectPropertiesBaseViewModel
    {

        /// <summary>
        /// Built on first read of WritebackRefreshTypes and reused afterwards.
        /// </summary>
        public List<ListItemViewModel<Model.Grid.WritebackRefreshTypes>> _writebackRefreshTypes = null;
        /// <summary>
        /// Built on first read of WritebackRefreshModes and reused afterwards.
        /// </summary>
        private List<ListItemViewModel<GridPropertiesViewModel.WritebackRefreshMode>> _writebackRefreshModes = null;

        public override string HelpUrl { get { return "https://help.example/insert-a-freeform-report-3f8215a6-0bc7-40e6-85cb-2f6247d69c3b"; } }

        /// <summary>
        /// The explicit cast throws if EditingObject is anything other than a FreestyleReport.
        /// </summary>
        public FreestyleReport Report
        {
            get { return (FreestyleReport)this.EditingObject; }
        }

        public FreestyleOptionsViewModel(ApplicationContext ctx, FreestyleReport rep)
            : base(ctx, rep)
        {
			// Report reads EditingObject, so it is assigned before the axis wrappers are built
			// from Report.Columns and Report.Rows.
			this.EditingObject = rep;
			this.Columns = new FreestyleAxisOptionsViewModel(this.Report.Columns);
			this.Rows = new FreestyleAxisOptionsViewModel(this.Report.Rows);

			// One wrapper per workbook connection; SelectedConnection finds the current one in
			// this list by ID.
			this.Connections = new List<ConnectionViewModelBase>(Workbook.Connections.Select(c => new MultiDimensionalConnectionViewModel(this.Context, c)));
			this.PopulateHierarchyMemberProps();

			// Resetting only changes the pending selections; the report dictionary changes when
			// AcceptEdit runs.
			this.ClearMemberPropertiesToRender = new RelayCommand(this.ClearMemberPropertiesToRenderImpl);


			this.WritebackOptions = new WritebackOptionsViewModel(this.Context, this.Report.WritebackOptions, this.Report.Connection, false);


			this.SaveDefaults = new RelayCommand(_ => this.DoSaveDefaults());
			this.LoadDefaults = new RelayCommand(_ => this.DoLoadDefaults());
            // Runs after everything else is set up and raises the Query notification itself.
            GetFreestyleReportQuery();
        }

        public ICommand ClearMemberPropertiesToRender { get; private set; }
        /// <summary>
        /// Picks the LeaveUserInput entry for every hierarchy, which AcceptEdit turns into removal
        /// of that hierarchy's key; if an item has no such entry, the selection becomes null, which
        /// AcceptEdit also treats as removal.
        /// </summary>
        private void ClearMemberPropertiesToRenderImpl(object o)
        {
            foreach (var mp in this.HierarchyMemberPropertiesToRender)
            {
                mp.SelectedProperty = mp.Properties.FirstOrDefault(p => p.Name == HierarchyMemberPropertyToRender.LeaveUserInput);
            }
        }

        private void PopulateHierarchyMemberProps()
        {
            IEnumerable<string> hierarchyNames;

            // If either axis has no member list, the hierarchies come from the keys already saved
            // in MemberPropertiesToRender; each key is turned into a hierarchy name through the
            // connection, and keys that raise MetadataException are dropped.
            if (this.Report.MembersOnColumns == null || this.Report.MembersOnRows == null)
            {
                // Can only get available props if the reports been refreshed.
                List<string> fromProps = new List<string>();
                foreach (string unique in Report.MemberPropertiesToRender.Keys)
                    try
                    {
                        var hierarchyName = DataEngine.GetHierProp(this.Report.Connection, unique, "HIERARCHY_UNIQUE_NAME");
                        fromProps.Add(hierarchyName);
                    }
                    catch (MetadataException)
                    {
                        // Do nothing. We couldn't find the hierarchy as we are using
                        // a different connection, probably used in a different project.
                    }
                hierarchyNames = fromProps;
            }
            else
            {
                // Get applicable hierarchies.
                hierarchyNames = this.Report.MembersOnColumns.Concat(this.Report.MembersOnRows).Select(mems => mems.UniqueName);
            }


            // Evaluated once here and passed to every item built below.
            bool memFromAlias = this.SupportsMemberFromAlias;
            // Sorted by name with the default string comparer, so the dialog lists hierarchies
            // alphabetically.
            var mpih = hierarchyNames.OrderBy(h => h)
                                     .Select(h => new HierarchyMemberPropertyToRender(this.Context, this.Report.Connection, h, memFromAlias));

            this.HierarchyMemberPropertiesToRender = new ObservableCollectionEx<HierarchyMemberPropertyToRender>(mpih);

            // Set properties for hierarchies.
            foreach (var h in this.HierarchyMemberPropertiesToRender)
            {
                // With no saved entry propName stays null, so the fallback picks the first
                // property, which the item constructor always makes LeaveUserInput.
                this.Report.MemberPropertiesToRender.TryGetValue(h.Name, out string propName);
                h.SelectedProperty = h.Properties.FirstOrDefault(x => x.Name == propName) ??
                                    h.Properties.FirstOrDefault();
            }
        }

        /// <summary>
        /// For each hierarchy, a real property is stored under the hierarchy name, e.g. selecting
        /// MEMBER_KEY for a hierarchy writes that key with the value "MEMBER_KEY"; a null or
        /// LeaveUserInput selection removes the key.
        /// </summary>
        public override void AcceptEdit()
        {
            // Save the property settings to the report.
            foreach (var mp in this.HierarchyMemberPropertiesToRender)
            {
                if (mp.SelectedProperty != null && mp.SelectedProperty.Name != HierarchyMemberPropertyToRender.LeaveUserInput)
                    this.Report.MemberPropertiesToRender[mp.Name] = mp.SelectedProperty.Name;
                else
                    this.Report.MemberPropertiesToRender.Remove(mp.Name);
            }

            WritebackOptions.AcceptEdit();

            // Only a change from false to true sets the flag; switching it off leaves
            // IndependentCalcsHasBeenTurnedOn as it was.
            if (this.CalculationsAreIndependent && !this.Report.CalculationsAreIndependent)
            {
                this.Report.IndependentCalcsHasBeenTurnedOn = true;
            }

            base.AcceptEdit();
        }

        public override void CancelEdit()
        {
            // Writeback options are reverted before the base cancel runs.
            WritebackOptions.CancelEdit();

            base.CancelEdit();

            // The options may have altered the Connection of the report.
            // This changes the tablequery, but we have no commit.
            this.Workbook.UpdateConnection(Report);
        }

        #region Connections

        public List<ConnectionViewModelBase> Connections { get; private set; }

        /// <summary>
        /// Null when the report has no connection or no wrapper has a matching ConnectionID.
        /// </summary>
        public ConnectionViewModelBase SelectedConnection
        {
            get
            {
                if (this.Report?.Connection != null)
                    return Connections.FirstOrDefault(c => c.ConnectionID == this.Report.Connection.Id);
                return null;
            }
            set
            {
				// If the wrapper's Connection is not a Data.Connection, conn is null and the
				// report connection is cleared unless it was already null.
				var conn = value.Connection as Data.Connection;
				var CID1 = this.Report?.Connection?.Id;
				var CID2 = conn?.Id;
                // IDs are compared with null propagation, so choosing a connection with the same
                // ID as the current one, or null when none is set, changes nothing and raises no
                // event.
                if (CID1 != CID2)
                {
                    this.Report.Connection = conn;
                    this.OnPropertyChanged(nameof(this.SelectedConnection));
                }
            }
        }

        #endregion

        #region Options

        /// <summary>
        /// Changing the mode also raises the three flags derived from it so bound controls
        /// re-enable or disable.
        /// </summary>
        public CustomSelectionItem.MemberModes MemberMode
        {
            get { return this.Report.MemberMode; }
            set
            {
                if (Report.MemberMode != value)
                {
                    Report.MemberMode = value;
                    this.OnPropertyChanged("MemberMode");
                    this.OnPropertyChanged("CanWarnOnInvalidMembers");
					this.OnPropertyChanged("CanReplaceInvalidMembers");
					this.OnPropertyChanged("CanUseHierarchyMemberPropertierToRender");
				}
            }
        }

        public bool CanWarnOnInvalidMembers
        {
            // Warnings apply only when members are matched by unique name.
            get { return (MemberMode == CustomSelectionItem.MemberModes.UniqueName); }
        }

        public bool WarnOnInvalidMembers
        {
            get { return Report.WarnOnInvalidMembers; }
            set
            {
                if (Report.WarnOnInvalidMembers != value)
                {
                    Report.WarnOnInvalidMembers = value;
                    this.OnPropertyChanged("WarnOnInvalidMembers");
					this.OnPropertyChanged("CanReplaceInvalidMembers");
				}
            }
        }

		public bool CanReplaceInvalidMembers
		{
			// True only when warnings are possible but switched off; UniqueName mode with warnings
			// on gives false.
			get { return this.CanWarnOnInvalidMembers && !this.WarnOnInvalidMembers; }
		}

        /// <summary>
        /// Return a string that represents the Null Replacement.
        /// </summary>
        public string NullReplacement
        {
            get { return Report.NullReplacement; }
            set
            {
                if (Report.NullReplacement != value)
                {
                    Report.NullReplacement = value;
                    this.OnPropertyChanged("NullReplacement");
                }
            }
        }

        public bool CanReplaceZeroWithNull
        {
            // Asks the provider behind the report's connection on every read.
            get { return DataEngine.GetProviderSupportsProp(Report.Connection, "WITHCELLCALCULATION"); }
        }
        public bool ReplaceZeroWithNull
        {
            // True only for the pair EqualTo and 0; EqualTo with 5, or None with 0, reads as
            // false.
            get { return Report.ConvertToNullOperator.Value == ComparisonOperators.EqualTo && Report.ConvertToNullValue.Value == 0; }
            set
            {
                // Setting true replaces any operator and value with EqualTo and 0; setting false
                // stores None and 0.
                if (value != ReplaceZeroWithNull)
                {
                    ComparisonOperators op = value ? ComparisonOperators.EqualTo : ComparisonOperators.None;
                    Report.ConvertToNullOperator = new ComparisonOperatorVariable(op);
                    Report.ConvertToNullValue = new DoubleVariable(0);
                    this.OnPropertyChanged("ReplaceZeroWithNull");
                }
            }
        }

        public string InvalidMemberReplacement
        {
            get { return Report.InvalidMemberReplacement; }
            set
            {
                if (Report.InvalidMemberReplacement != value)
                {
                    Report.InvalidMemberReplacement = value;
                    this.OnPropertyChanged("InvalidMemberReplacement");
                }
            }
        }

        public bool IndentMembers
        {
            get { return Report.IndentMembers; }
            set
            {
                if (Report.IndentMembers != value)
                {
                    Report.IndentMembers = value;
                    this.OnPropertyChanged("IndentMembers");
                }
            }
        }

        public bool IndentReversed
        {
            get { return Report.IndentReversed; }
            set
            {
                if (Report.IndentReversed != value)
                {
                    Report.IndentReversed = value;
                    this.OnPropertyChanged("IndentReversed");
                }
            }
        }

        public bool TraceLayout
        {
            get { return Report.TraceLayout; }
            set
            {
                if (Report.TraceLayout != value)
                {
                    Report.TraceLayout = value;
                    this.OnPropertyChanged("TraceLayout");
                }
            }
        }

        public bool RefreshOnLoad
        {
            get { return Report.RefreshOnLoad; }
            set
            {
                if (Report.RefreshOnLoad != value)
                {
                    Report.RefreshOnLoad = value;
                    this.OnPropertyChanged("RefreshOnLoad");
                }
            }
        }

        public bool RefreshOnDrivingCellChange
        {
            get { return Report.RefreshOnDrivingCellChange; }
            set
            {
                if (Report.RefreshOnDrivingCellChange != value)
                {
                    Report.RefreshOnDrivingCellChange = value;
                    this.OnPropertyChanged("RefreshOnDrivingCellChange");
                }
            }
        }

        public bool ApplyFormatting
        {
            // True only when both format flags are on; the setter writes both and always raises
            // the notification, even without a change.
            get { return Report.ApplyFormats && Report.ApplyFormatsWriteback; }
            set
            {
                Report.ApplyFormats = value;
                Report.ApplyFormatsWriteback = value;
                this.OnPropertyChanged("ApplyFormatting");
            }
        }

        public bool RepeatMemberLabels
        {
            get { return Report.RepeatMemberLabels; }
            set
            {
                if (Report.RepeatMemberLabels != value)
                {
                    Report.RepeatMemberLabels = value;
                    this.OnPropertyChanged("RepeatMemberLabels");
                }
            }
        }

        public bool CalculationsAreIndependent
        {
            // Held in the view model's own value store rather than the report; AcceptEdit compares
            // it with the report's flag.
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        #endregion

        #region Nested Classes

        public FreestyleAxisOptionsViewModel Columns
        {
            get;
            private set;
        }

        public FreestyleAxisOptionsViewModel Rows
        {
            get;
            private set;
        }

        /// <summary>
        /// Wraps one axis and writes each change straight to it.
        /// </summary>
        public class FreestyleAxisOptionsViewModel : ViewModelBase
        {
            /// <summary>
            /// The axis passed in by the owning view model, either the report's Columns or its
            /// Rows.
            /// </summary>
            private FreestyleAxis _axis;

            internal FreestyleAxisOptionsViewModel(FreestyleAxis axis)
            {
                this._axis = axis;
            }

            public bool DrillHierarchyReversed
            {
                get { return _axis.DrillHierarchyReversed; }
                set
                {
                    if (_axis.DrillHierarchyReversed != value)
                    {
                        _axis.DrillHierarchyReversed = value;
                        this.OnPropertyChanged("DrillHierarchyReversed");
                    }
                }
            }

            public bool SuppressNullsOnRefresh
            {
                get { return _axis.SuppressNullsOnRefresh; }
                set
                {
                    if (_axis.SuppressNullsOnRefresh != value)
                    {
                        _axis.SuppressNullsOnRefresh = value;
                        this.OnPropertyChanged("SuppressNullsOnRefresh");
                    }
                }
            }

            public bool SuppressZerosOnRefresh
            {
                get { return _axis.SuppressZerosOnRefresh; }
                set
                {
                    if (_axis.SuppressZerosOnRefresh != value)
                    {
                        _axis.SuppressZerosOnRefresh = value;
                        this.OnPropertyChanged("SuppressZerosOnRefresh");
                    }
                }
            }
        }

        #endregion

        #region Writeback mode

        public WritebackOptionsViewModel WritebackOptions { get; private set; }

        /// <summary>
        /// Get/Set the WritebackRefreshType.
        /// </summary>
        public Model.Grid.WritebackRefreshTypes WritebackRefreshType
        {
            get { return this.GetValue<Model.Grid.WritebackRefreshTypes>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Return a List of WritebackRefreshTypes that can be chosen
        /// </summary>
        public List<ListItemViewModel<Model.Grid.WritebackRefreshTypes>> WritebackRefreshTypes
        {
            get
            {
                if (this._writebackRefreshTypes == null)
                {
                    // Two entries, Refresh then Nothing, each captioned from a resource key such
                    // as "Grid.WritebackRefreshTypes_Refresh".
                    this._writebackRefreshTypes = (new[] { Model.Grid.WritebackRefreshTypes.Refresh, Model.Grid.WritebackRefreshTypes.Nothing })
                                .Select(x => new ListItemViewModel<Model.Grid.WritebackRefreshTypes>(this.Context, this.GetString($"Grid.WritebackRefreshTypes_{x}"), x))
                                .ToList();
                }
                return this._writebackRefreshTypes;
            }
        }

        public List<ListItemViewModel<GridPropertiesViewModel.WritebackRefreshMode>> WritebackRefreshModes
        {
            get
            {
                if (this._writebackRefreshModes == null)
                {
                    // Three modes, two of which share the Nothing refresh type and differ only in
                    // the write-only flag.
                    this._writebackRefreshModes = new List<ListItemViewModel<GridPropertiesViewModel.WritebackRefreshMode>>() {
                         new ListItemViewModel<GridPropertiesViewModel.WritebackRefreshMode>(_ctx, TextResources.GetString("Grid.WritebackRefreshTypes_Nothing"), new GridPropertiesViewModel.WritebackRefreshMode(Model.Grid.WritebackRefreshTypes.Nothing, false)),
                         new ListItemViewModel<GridPropertiesViewModel.WritebackRefreshMode>(_ctx, TextResources.GetString("Grid.WritebackRefreshTypes_Refresh"), new GridPropertiesViewModel.WritebackRefreshMode(Model.Grid.WritebackRefreshTypes.Refresh, false)),
                         new ListItemViewModel<GridPropertiesViewModel.WritebackRefreshMode>(_ctx, TextResources.GetString("WritebackModeWriteOnly"), new GridPropertiesViewModel.WritebackRefreshMode(Model.Grid.WritebackRefreshTypes.Nothing, true))
                    };
                }
                return this._writebackRefreshModes;
            }
        }


        public ListItemViewModel<GridPropertiesViewModel.WritebackRefreshMode> SelectedWritebackRefreshMode
        {
            get
            {
                // Both the refresh type and the write-only flag must match; Refresh combined with
                // write-only has no entry, so this returns null.
                return WritebackRefreshModes.FirstOrDefault(m => m.Value.RefreshType == WritebackRefreshType && m.Value.WriteOnlyMode == this.WritebackOptions.WriteOnlyMode);
            }
            set
            {
                // The chosen pair is split back into WritebackRefreshType and the writeback
                // options' WriteOnlyMode.
                WritebackRefreshType = value.Value.RefreshType;
                WritebackOptions.WriteOnlyMode = value.Value.WriteOnlyMode;
                OnPropertyChanged("WriteOnlyMode");
            }
        }


        #endregion

        #region Query

        public string QueryLanguage { get; set; }

        public string QueryLanguageCaption { get; set; }

        /// <summary>
        /// Return true iff this set of options supports displaying a pretty printed version of the query text.
        /// </summary>
        public bool CanPrettyPrint
        {
            // Pretty printing is offered only for MDX; QueryLanguage stays unset when the report
            // has not been refreshed, so this is false then.
            get { return QueryLanguage == "MDX"; }
        }

        public bool PrettyPrintEnabled
        {
            get { return true; }
        }

        private bool _prettyPrint;
        /// <summary>
        /// Return true to display the pretty printed version of the query text.
        /// Return false to display the raw query text.
        /// </summary>
        public bool PrettyPrint
        {
            get { return this._prettyPrint; }
            set
            {
                // Set and update screen
                if (this.CompareAndUpdate(ref this._prettyPrint, value))
                {
                    OnPropertyChanged("Query");
                }
            }
        }

        /// <summary>
        /// Return true iff we should display the pretty printed version of the query.
        /// </summary>
        private bool DoPrettyPrint
        {
            get { return this.PrettyPrint; }
        }

        /// <summary>
        /// Always holds the raw text; formatting happens on read.
        /// </summary>
        private string _query;
        public string Query
        {
            get
            {
                // The formatter runs on every read while pretty printing is on.
                if (this.DoPrettyPrint)
                {
                    var formatter = new ViewModels.QueryDisplayFormatter();
                    return formatter.FormatForDisplay(this._query, this.QueryLanguage);
                }

                else
                    return this._query;
            }
            set { this._query = value; }
        }

        /// <summary>
        /// Loads the query text once, when the dialog is created.
        /// </summary>
        private void GetFreestyleReportQuery()
        {
            var rep = this.Report.Report;

            // Without a refreshed report there is no query, so a prompt is shown and QueryLanguage
            // keeps its previous value.
            if (rep == null)
            {
                this.Query = TextResources.GetString("RefreshFreestyleToViewReport");
                this.QueryLanguageCaption = TextResources.GetString("Query");
            }
            else
            {
                try
                {
                    this.Query = DataEngine.GetCommandText(rep);
                }
                catch (Exception e)
                {
                    // A failure to build the command text is shown in place of the query.
                    this.Query = e.Message;
                }
                // The language and its caption are set even when the command text failed.
                this.QueryLanguage = ConnectionTypeViewModel.GetQueryLanguage(rep);
                this.QueryLanguageCaption = TextResources.GetString(this.QueryLanguage);
            }
            this.OnPropertyChanged(nameof(Query));
        }
        #endregion

        #region Misc

        public int MaxBlanksAllowedBeforeBreak
        {
            // Only the columns value is read, although the setter writes both axes.
            get { return Report.Columns.MaxBlanksAllowedBeforeBreak; }
            set
            {
                // The compare is against columns only: if rows hold 3 and columns 5, setting 5
                // writes nothing and rows keep 3.
                if (value != MaxBlanksAllowedBeforeBreak)
                {
                    Report.Columns.MaxBlanksAllowedBeforeBreak = Report.Rows.MaxBlanksAllowedBeforeBreak = value;
                    OnPropertyChanged(nameof(MaxBlanksAllowedBeforeBreak));
                }
            }
        }

        public ICommand SaveDefaults { get; private set; }
        public ICommand LoadDefaults { get; private set; }


        private void DoSaveDefaults()
        {
            // Copies this report's settings into the stored default and persists the settings.
            Settings.DefaultFreestyleReport.CopySettings(this.Report);
            Settings.SaveSettings();
        }

        private void DoLoadDefaults()
        {
            FreestyleReport rep = Settings.DefaultFreestyleReport;
            // Copies the stored default into the report, then a null property name tells bindings
            // that every property may have changed.
            Report.CopySettings(rep);
            this.OnPropertyChanged(null);
        }
        #endregion

        #region Ranges
        public string RangesDescription
        {
            get
            {
                try
                {
                    // Null ranges are skipped; the regex puts a space between a lowercase and an
                    // uppercase letter, so "HeaderHierarchies" becomes "Header Hierarchies"; lines
                    // are joined with newlines, and any exception is logged and shown as
                    // "Unknown".
                    return GetRanges().Where(pair => pair.Item2 != null).Select(pair => Regex.Replace(pair.Item1, @"[a-z][A-Z]", x => x.Value[0].ToString() + " " + x.Value[1].ToString()) + " : " + pair.Item2.GetAddress()).Join(Environment.NewLine);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error in FreestyleOptionsViewModel.RangesDescription");
                    return "Unknown";
                }
            }
        }

        /// <summary>
        /// Yields the eight report ranges in a fixed order, paired with their labels.
        /// </summary>
        private IEnumerable<ValueTuple<string, Model.Range>> GetRanges()
        {
            yield return new ValueTuple<string, Model.Range>("HeaderHierarchies", this.Report.HeaderHierarchies);
            yield return new ValueTuple<string, Model.Range>("HeaderMembers", this.Report.HeaderMembers);
            yield return new ValueTuple<string, Model.Range>("ColumnHierarchies", this.Report.ColumnHierarchies);
            yield return new ValueTuple<string, Model.Range>("ColumnMembers", this.Report.ColumnMembers);
            yield return new ValueTuple<string, Model.Range>("RowHierarchies", this.Report.RowHierarchies);
            yield return new ValueTuple<string, Model.Range>("RowMembers", this.Report.RowMembers);
            yield return new ValueTuple<string, Model.Range>("DataOrigin", this.Report.DataOrigin);
            yield return new ValueTuple<string, Model.Range>("DataArea", this.Report.DataArea);
        }
        #endregion

        #region HMPs

        public bool CanUseHierarchyMemberPropertierToRender
        {
            // Same condition as CanWarnOnInvalidMembers, and raised together with it by the
            // MemberMode setter.
            get { return this.MemberMode == CustomSelectionItem.MemberModes.UniqueName; }
        }

        public bool RenderMemberPropertiesAsCaptions
        {
            get { return this.Report.RenderMemberPropertiesAsCaptions; }
            set
            {
                if (Report.RenderMemberPropertiesAsCaptions != value)
                {
                    Report.RenderMemberPropertiesAsCaptions = value;
                    this.OnPropertyChanged(nameof(RenderMemberPropertiesAsCaptions));
                }
            }
        }

        /// <summary>
        /// One hierarchy with its choosable member properties; the hierarchy string is passed to
        /// the base item and read back as Name, which AcceptEdit uses as the dictionary key.
        /// </summary>
        public class HierarchyMemberPropertyToRender : ListItemViewModelBase
        {
            internal const string LeaveUserInput = "XL3_LEAVE_USER_INPUT";

            public HierarchyMemberPropertyToRender(ApplicationContext ctx, TalmeVio.Data.Connection conn, string hierarchy, bool supportsMemberFromAlias)
                : base (ctx, hierarchy, null)
            {

                // The display caption is read from the connection for this hierarchy.
                this.Caption = DataEngine.GetHierProp(conn, this.Name, "HIERARCHY_CAPTION");
                // Four fixed choices with LeaveUserInput first, which PopulateHierarchyMemberProps
                // relies on as the fallback selection.
                this.Properties = new List<ListItemViewModelBase>()
                {
                    new ListItemViewModelBase(ctx, LeaveUserInput, this.GetString("HierarchyAliasLeaveUserText")),
                    new ListItemViewModelBase(ctx, "MEMBER_CAPTION", this.GetString("Caption")),
                    new ListItemViewModelBase(ctx, "MEMBER_KEY", this.GetString("Key")),
                    new ListItemViewModelBase(ctx, "MEMBER_UNIQUE_NAME", this.GetString("UniqueName"))
                };

                if (supportsMemberFromAlias)
                {
                    //now many havnt set alias - these are duplicated in some cases and we end up with a stack of duplicates.  We'll filter this upon retrieval
                    var hmpDetail = DataEngine.GetMemberPropertiesByHierarchy(conn, hierarchy, false, false);
                    // Pairs equal in both name and caption collapse to one, then are sorted by
                    // caption ignoring case.
                    var hmpProps = hmpDetail
                                    .Select(x => (Name: x["PROPERTY_NAME"], Caption: x["PROPERTY_CAPTION"]))
                                    .Distinct()
                                    .OrderBy(x => x.Caption, StringComparer.CurrentCultureIgnoreCase)
                                    .Select(x => new ListItemViewModelBase(ctx, x.Name, x.Caption));


                    // Extra properties follow the four fixed ones.
                    this.Properties.AddRange(hmpProps);
                }
            }

            private List<ListItemViewModelBase> _props;
            public List<ListItemViewModelBase> Properties
            {
                get { return this._props; }
                set { this.CompareAndUpdate(ref _props, value); }
            }
            private ListItemViewModelBase _selProp;
            public ListItemViewModelBase SelectedProperty
            {
                get { return this._selProp; }
                set { this.CompareAndUpdate(ref _selProp, value); }
            }
        }

        /// <summary>
        /// Filled by PopulateHierarchyMemberProps during construction.
        /// </summary>
        public ObservableCollectionEx<HierarchyMemberPropertyToRender> HierarchyMemberPropertiesToRender { get; private set; }

        public bool SupportsMemberFromAlias
        {
            // Queries the connection on each read; PopulateHierarchyMemberProps reads it once and
            // passes the result on.
            get { return DataEngine.GetConnectionSupportsProp(this.Report.Connection, "MEM_FROM_ALIAS"); }
        }
        #endregion
    }
}
