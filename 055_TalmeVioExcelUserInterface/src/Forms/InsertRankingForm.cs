/*
 * Dialog that gathers the options for inserting a ranking, or a breakout when opened from a
 * breakout, and exposes them through read-only properties that the caller reads once the dialog
 * closes with OK. Both public constructors chain to a private one, which builds the controls,
 * hooks up the tree option handler and picks the first hierarchy and the default measure. The
 * public constructors then overwrite those defaults from a saved breakout definition or from a
 * breakout's member dictionary. Picking a hierarchy refills the level and selection-type controls.
 * Slice either returns the stored breakout dictionary or builds a new one from the slice control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RadioButton = System.Windows.Forms.RadioButton;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.Formulae;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Range = TalmeVio.Excel.Model.Range;
using AnchorStyles = System.Windows.Forms.AnchorStyles;

namespace TalmeVio.Excel.UserInterface.Forms
{
	public class InsertRankingForm : BaseForm
	{
		readonly WorkbookSet _workbookSet;
		readonly Workbook _workbook;
		readonly Connection _connection;
		bool _settingUp;
		/// <summary>
		/// Set only by the breakout constructor; while non-null, CreateSliceDictionary returns it
		/// as is and ignores the slice control and the measure combo.
		/// </summary>
		Dictionary<IVariable<string>, IVariable<string>> _slice;
		private ExcelRangePicker _locationPicker;
		private Label _locationLabel;
		private HierarchyTreeViewComboBoxWithMeasureGroup _hierarchyCombo;
		private Label _hierarchyLabel;
		private Label _topOrBottomLabel;
		private RadioButton _topOrButtom_topRadio;
		private RadioButton _topOrButtom_bottomRadio;
		private Label _countLabel;
		private NumericUpDown _countUpDown;
		private CheckBox _showPercentCheckBox;
		private CheckBox _excludeZerosCheckBox;
		private LevelTreeViewComboBox _levelCombo;
		private CheckBox _showHeadingsCheckBox;
		private CheckBox _showTitleCheckBox;
		private CheckBox _showTotalsCheckBox;
		private CheckBox _showCumulativePercentCheckBox;
		private Label _measureLabel;
		private MemberTreeViewComboBox _measureCombo;
		private Button _cancelButton;
		private Button _okButton;
		private SliceControl _sliceControl;
		private SplitContainer _splitContainer;
		private RadioButton rdoRankAsLevel;
		private MemberSelectionTypeDDLB ddlbSelType;
		private Panel panel1;
		private RadioButton rdoRankType;
		private CheckBox _excludeNullsCheckBox;

		protected override string HelpUrl => "https://help.vendor.example/insert-ranking-1f8cc1f4-d2a8-4cd4-bfdb-c9cd4a9dfd36";

		public Range DestinationCell => _locationPicker.ExcelSelectionRange;

		public bool IncludeTitle => _showTitleCheckBox.Checked;

		public bool IncludeHeadings => _showHeadingsCheckBox.Checked;

		public bool IncludeTotals => _showTotalsCheckBox.Checked;

		public bool IncludePercentages => _showPercentCheckBox.Checked;

		public bool IncludeCumulativePercentages => _showCumulativePercentCheckBox.Checked;

		/// <summary>
		/// Any state in which the top radio is not checked maps to Bottom.
		/// </summary>
		public TopBottom TopBottom => _topOrButtom_topRadio.Checked ? TopBottom.Top : TopBottom.Bottom;

		/// <summary>
		/// The up-down is limited to 1..9999 with a default of 10, so this cast cannot overflow.
		/// </summary>
		public int RowCount => (int)_countUpDown.Value;

		public bool ExcludeNulls => _excludeNullsCheckBox.Checked;

		public bool ExcludeZeros => _excludeZerosCheckBox.Checked;

		public string HierarchyUniqueName => _hierarchyCombo.UniqueName;

		/// <summary>
		/// The two radios share panel1, so only one is checked at a time: LevelUniqueName is ""
		/// when ranking by selection type, and MemberSelection is null when ranking by level.
		/// </summary>
		public string LevelUniqueName => rdoRankAsLevel.Checked ? _levelCombo.UniqueName : "";
		public MemberSelection MemberSelection => rdoRankType.Checked ? ddlbSelType.SelectedItem : null;

		/// <summary>
		/// Recomputed on each read, so a dictionary built from the slice control reflects its state
		/// at the moment of the call.
		/// </summary>
		public Dictionary<IVariable<string>, IVariable<string>> Slice => CreateSliceDictionary(_sliceControl.Slice);

		public InsertRankingForm(WorkbookSet workbookSet, Workbook workbook, Connection connection, Range destination)
			: this(workbookSet, workbook, connection, destination, false)
		{
			// The chained constructor has already set defaults, and a breakout definition saved
			// for this connection on the destination's workbook overrides them.
			if (destination.Worksheet.Workbook.FormulaBreakoutDefinitions.TryGetValue(connection, out BreakoutDefinition breakoutDefinition))
			{
				// NumericUpDown.Value throws ArgumentOutOfRangeException for a count outside
				// 1..9999.
				_countUpDown.Value = breakoutDefinition.Count;
				if (breakoutDefinition.DoTop)
				{
					_topOrButtom_topRadio.Checked = true;
				}
				else
				{
					_topOrButtom_bottomRadio.Checked = true;
				}
				_excludeZerosCheckBox.Checked = breakoutDefinition.ExcludeZero;
				_excludeNullsCheckBox.Checked = breakoutDefinition.ExcludeNull;
				_hierarchyCombo.UniqueName = breakoutDefinition.HierarchyUniqueName;
				_sliceControl.InitSlice(workbookSet, connection);
			}
		}

		/// <summary>
		/// Constructor for use from changing insert breakout into insert ranking
		/// </summary>
		public InsertRankingForm(WorkbookSet workbookSet, Workbook workbook, Connection connection, Range destination,
			Dictionary<IVariable<string>, IVariable<string>> selectedMembers)
			: this(workbookSet, workbook, connection, destination, true)
		{
			var measuresHierUniqueName = workbookSet.DataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			// FirstOrDefault on a dictionary yields a default pair with a null Value when no key
			// starts with the measures hierarchy name, so the check below skips that case.
			var measuresKvp = selectedMembers.FirstOrDefault(pair => pair.Key.Value.StartsWith(measuresHierUniqueName));
			if (measuresKvp.Value != null)
			{
				_measureCombo.UniqueName = workbookSet.DataEngine.FixMemberName(connection, measuresKvp.Value.Value, measuresHierUniqueName);
			}
			// Keeping the caller's dictionary makes Slice return it unchanged, including any
			// measure entry.
			_slice = selectedMembers;

			// We're expecting it to come in with everything else set, so we'll lock it
			_measureCombo.Enabled = false;

			// The width is taken while the panel is still showing, so the form shrinks by exactly
			// the slice pane it is about to hide.
			Width -= _splitContainer.Panel2.Width;
			_splitContainer.Panel2Collapsed = true;
		}

		private InsertRankingForm(WorkbookSet workbookSet, Workbook workbook, Connection connection, Range destination, bool setUpForBreakout)
		{
			InitializeComponent();
			_hierarchyCombo.CloseOnFirstClick = true;
			_levelCombo.CloseOnFirstClick = true;
			_measureCombo.CloseOnFirstClick = true;

			_measureCombo.OptionsUpdated += treeOptionsUpdated;
			_hierarchyCombo.OptionsUpdated += treeOptionsUpdated;
			_sliceControl.OptionsUpdated += treeOptionsUpdated;
			// Renaming runs after InitializeComponent has set the texts and before UpdateForm, so
			// UpdateForm sees the "breakout" texts.
			if (setUpForBreakout)
			{
				ReplaceRankingWithBreakout(this);
			}
			UpdateForm(this);

			_workbookSet = workbookSet;
			_workbook = workbook;
			_connection = connection;
			_settingUp = true;

			var measuresHierUniqueName = _workbookSet.DataEngine.GetCubeProp(_connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

			_locationPicker.InitExcelRangePicker(_workbookSet);
			_locationPicker.SetSelection(destination);
			_hierarchyCombo.SetOlapContext(_workbookSet.DataEngine, _connection, _workbookSet.UserSettings);
			_measureCombo.SetOlapContext(_workbookSet.DataEngine, _connection, measuresHierUniqueName, _workbookSet.UserSettings);
			_sliceControl.InitSlice(_workbookSet, _connection);

			// Set up controls
			_hierarchyCombo.UniqueName = _workbookSet.DataEngine.GetHierarchies(_connection).First()["HIERARCHY_UNIQUE_NAME"];
			_measureCombo.UniqueName = _workbookSet.DataEngine.GetHierProp(_connection, measuresHierUniqueName, "DEFAULT_MEMBER");

			_settingUp = false;
		}

		/// <summary>
		/// Hides the aggregate columns for measures in the OLAP selectors
		/// </summary>
		private void treeOptionsUpdated(object sender, EventArgs<OlapNodeOptions> e)
		{
			// Shared by the measure combo, hierarchy combo and slice control, so none of the three
			// lists aggregate columns for measures.
			e.Data.MeasuresShowAggregateColumns = false;
		}

		private void ReplaceRankingWithBreakout(Control control)
		{
			// Recurses through every child control and swaps a leading "ranking" (7 characters)
			// for "breakout": "rankingLocation" becomes "breakoutLocation", while "Cancel" and
			// "OK" stay as they are.
			if (control.Text.StartsWith("ranking"))
			{
				control.Text = "breakout" + control.Text.Substring(7);
			}

			foreach (Control c in control.Controls.OfType<Control>())
			{
				ReplaceRankingWithBreakout(c);
			}
		}

		private void _hierarchyCombo_SelectionChanged(object sender, System.EventArgs e)
		{
			// An empty hierarchy name leaves the level and selection-type controls unchanged.
			if (!string.IsNullOrEmpty(_hierarchyCombo.UniqueName))
			{
				_levelCombo.SetOlapContext(_workbookSet.DataEngine, _connection, _hierarchyCombo.UniqueName, _workbookSet.UserSettings);
				// Levels are sorted by their LEVEL_NUMBER as integers, so "10" sorts after "2",
				// and the deepest level is chosen: levels 0, 1 and 2 give level 2. Last() throws
				// if the hierarchy has no levels.
				_levelCombo.UniqueName = _workbookSet.DataEngine.GetHierLevels(_connection, _hierarchyCombo.UniqueName).OrderBy(lvl => Convert.ToInt32(lvl["LEVEL_NUMBER"])).Last()["LEVEL_UNIQUE_NAME"];
				// Resets the selection-type list for the new hierarchy, starting from a Level
				// selection on the current member.
				ddlbSelType.InitMemberSelectionDDLB(new MemberSelection(new CurrentMember(), MemberSelectionType.Level, 0), _workbookSet, _workbook, _connection, false, false, _hierarchyCombo.UniqueName);
			}
		}

		/// <summary>
		/// If we're setting up a form that came to us from a breakout, we have a perfectly smart dictionary,
		/// but if we were set up by a ranking formula, some determination is required.
		/// </summary>
		private Dictionary<IVariable<string>, IVariable<string>> CreateSliceDictionary(DimensionCollection dimensionCollection)
		{
			Dictionary<IVariable<string>, IVariable<string>> result;
			if (_slice != null)
			{
				// The same instance is returned, so a caller that changes the result also changes
				// _slice.
				result = _slice;
			}
			else
			{
				// dimensions
				result = new Dictionary<IVariable<string>, IVariable<string>>(dimensionCollection.Count);
				foreach (Dimension dimension in dimensionCollection)
				{
					// Only the first single-member selection of each dimension is used; other
					// selection types are skipped.
					var selection = dimension.MemberSelections.FirstOrDefault(m => m.SelectionType == MemberSelectionType.Member);
					if (selection != null)
					{
						// Use the MemberLookupSerialiser to get a IVariable from the member selection item
						IVariable<string> memberSelection = MemberLookupSerialiser.GetVariableForFormula(_workbookSet.DataEngine, _connection, selection.Item);
						result[new StringVariable(dimension.UniqueName)] = memberSelection;
					}
					// If there isn't a one member selection in this dimension, it's ignored
				}

				// measure
				if (!string.IsNullOrEmpty(_measureCombo.UniqueName))
				{
					// The measure entry is written last, so it replaces any dimension entry that
					// has the measures hierarchy name as its key.
					result[new StringVariable(_workbookSet.DataEngine.GetCubeProp(_connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))] = new StringVariable(_measureCombo.UniqueName);
				}
			}

			return result;
		}

		private void _okButton_Click(object sender, System.EventArgs e)
		{
			// Setting DialogResult closes a form shown with ShowDialog; Cancel needs no handler
			// because its button's DialogResult is already set.
			DialogResult = DialogResult.OK;
		}

		private void rdoRankAsLevel_CheckedChanged(object sender, System.EventArgs e)
		{
			UpdateRankType();
		}

		private void rdoRankType_CheckedChanged(object sender, System.EventArgs e)
		{
			UpdateRankType();
		}

		private void UpdateRankType()
		{
			// Both controls sit at the same location, so the radio choice decides which one is
			// shown.
			ddlbSelType.Visible = rdoRankType.Checked;
			_levelCombo.Visible = rdoRankAsLevel.Checked;
		}

		#region Windows Form Designer generated code

		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			_locationPicker = new ExcelRangePicker();
			_locationLabel = new Label();
			_hierarchyCombo = new HierarchyTreeViewComboBoxWithMeasureGroup();
			_hierarchyLabel = new Label();
			_topOrBottomLabel = new Label();
			_topOrButtom_topRadio = new RadioButton();
			_topOrButtom_bottomRadio = new RadioButton();
			_countLabel = new Label();
			_countUpDown = new NumericUpDown();
			_showPercentCheckBox = new CheckBox();
			_excludeZerosCheckBox = new CheckBox();
			_levelCombo = new LevelTreeViewComboBox();
			_showHeadingsCheckBox = new CheckBox();
			_showTitleCheckBox = new CheckBox();
			_showTotalsCheckBox = new CheckBox();
			_showCumulativePercentCheckBox = new CheckBox();
			_measureLabel = new Label();
			_measureCombo = new MemberTreeViewComboBox();
			_cancelButton = new Button();
			_okButton = new Button();
			_sliceControl = new SliceControl();
			_splitContainer = new SplitContainer();
			panel1 = new Panel();
			rdoRankType = new RadioButton();
			rdoRankAsLevel = new RadioButton();
			ddlbSelType = new MemberSelectionTypeDDLB();
			_excludeNullsCheckBox = new CheckBox();
			((System.ComponentModel.ISupportInitialize)_countUpDown).BeginInit();
			((System.ComponentModel.ISupportInitialize)_splitContainer).BeginInit();
			_splitContainer.Panel1.SuspendLayout();
			_splitContainer.Panel2.SuspendLayout();
			_splitContainer.SuspendLayout();
			panel1.SuspendLayout();
			SuspendLayout();
			// 
			// butBaseHelp
			// 
			butBaseHelp.Location = new System.Drawing.Point(3, 422);
			// 
			// _locationPicker
			// 
			_locationPicker.AllowResizeableControlSelection = false;
			_locationPicker.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			_locationPicker.Enabled = false;
			_locationPicker.Location = new System.Drawing.Point(6, 19);
			_locationPicker.Name = "_locationPicker";
			_locationPicker.ShowTextbox = true;
			_locationPicker.SingleCellSelection = true;
			_locationPicker.Size = new System.Drawing.Size(387, 21);
			_locationPicker.TabIndex = 1;
			// 
			// _locationLabel
			// 
			_locationLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			_locationLabel.AutoSize = true;
			_locationLabel.Location = new System.Drawing.Point(3, 3);
			_locationLabel.Name = "_locationLabel";
			_locationLabel.Size = new System.Drawing.Size(83, 13);
			_locationLabel.TabIndex = 0;
			_locationLabel.Text = "rankingLocation";
			// 
			// _hierarchyCombo
			// 
			_hierarchyCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			_hierarchyCombo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
			_hierarchyCombo.AutoCompleteSource = AutoCompleteSource.CustomSource;
			_hierarchyCombo.DropDownHeight = 159;
			_hierarchyCombo.FormattingEnabled = true;
			_hierarchyCombo.IntegralHeight = false;
			_hierarchyCombo.Location = new System.Drawing.Point(6, 74);
			_hierarchyCombo.Name = "_hierarchyCombo";
			_hierarchyCombo.Size = new System.Drawing.Size(387, 21);
			_hierarchyCombo.TabIndex = 3;
			_hierarchyCombo.SelectionChanged += _hierarchyCombo_SelectionChanged;
			// 
			// _hierarchyLabel
			// 
			_hierarchyLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			_hierarchyLabel.AutoSize = true;
			_hierarchyLabel.Location = new System.Drawing.Point(3, 58);
			_hierarchyLabel.Name = "_hierarchyLabel";
			_hierarchyLabel.Size = new System.Drawing.Size(87, 13);
			_hierarchyLabel.TabIndex = 2;
			_hierarchyLabel.Text = "rankingHierarchy";
			// 
			// _topOrBottomLabel
			// 
			_topOrBottomLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			_topOrBottomLabel.AutoSize = true;
			_topOrBottomLabel.Location = new System.Drawing.Point(3, 204);
			_topOrBottomLabel.Name = "_topOrBottomLabel";
			_topOrBottomLabel.Size = new System.Drawing.Size(94, 13);
			_topOrBottomLabel.TabIndex = 8;
			_topOrBottomLabel.Text = "rankingTopBottom";
			// 
			// _topOrButtom_topRadio
			// 
			_topOrButtom_topRadio.AutoSize = true;
			_topOrButtom_topRadio.Checked = true;
			_topOrButtom_topRadio.Location = new System.Drawing.Point(6, 220);
			_topOrButtom_topRadio.Name = "_topOrButtom_topRadio";
			_topOrButtom_topRadio.Size = new System.Drawing.Size(79, 17);
			_topOrButtom_topRadio.TabIndex = 9;
			_topOrButtom_topRadio.TabStop = true;
			_topOrButtom_topRadio.Text = "rankingTop";
			_topOrButtom_topRadio.UseVisualStyleBackColor = true;
			// 
			// _topOrButtom_bottomRadio
			// 
			_topOrButtom_bottomRadio.AutoSize = true;
			_topOrButtom_bottomRadio.Location = new System.Drawing.Point(197, 220);
			_topOrButtom_bottomRadio.Name = "_topOrButtom_bottomRadio";
			_topOrButtom_bottomRadio.Size = new System.Drawing.Size(93, 17);
			_topOrButtom_bottomRadio.TabIndex = 10;
			_topOrButtom_bottomRadio.Text = "rankingBottom";
			_topOrButtom_bottomRadio.UseVisualStyleBackColor = true;
			// 
			// _countLabel
			// 
			_countLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			_countLabel.AutoSize = true;
			_countLabel.Location = new System.Drawing.Point(3, 244);
			_countLabel.Name = "_countLabel";
			_countLabel.Size = new System.Drawing.Size(70, 13);
			_countLabel.TabIndex = 11;
			_countLabel.Text = "rankingCount";
			// 
			// _countUpDown
			// 
			_countUpDown.Location = new System.Drawing.Point(6, 260);
			_countUpDown.Maximum = new decimal(new int[] { 9999, 0, 0, 0 });
			_countUpDown.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			_countUpDown.Name = "_countUpDown";
			_countUpDown.Size = new System.Drawing.Size(79, 20);
			_countUpDown.TabIndex = 12;
			_countUpDown.Value = new decimal(new int[] { 10, 0, 0, 0 });
			// 
			// _showPercentCheckBox
			// 
			_showPercentCheckBox.AutoSize = true;
			_showPercentCheckBox.Checked = true;
			_showPercentCheckBox.CheckState = CheckState.Checked;
			_showPercentCheckBox.Location = new System.Drawing.Point(6, 350);
			_showPercentCheckBox.Name = "_showPercentCheckBox";
			_showPercentCheckBox.Size = new System.Drawing.Size(125, 17);
			_showPercentCheckBox.TabIndex = 16;
			_showPercentCheckBox.Text = "rankingShowPercent";
			_showPercentCheckBox.UseVisualStyleBackColor = true;
			// 
			// _excludeZerosCheckBox
			// 
			_excludeZerosCheckBox.AutoSize = true;
			_excludeZerosCheckBox.Checked = true;
			_excludeZerosCheckBox.CheckState = CheckState.Checked;
			_excludeZerosCheckBox.Location = new System.Drawing.Point(6, 373);
			_excludeZerosCheckBox.Name = "_excludeZerosCheckBox";
			_excludeZerosCheckBox.Size = new System.Drawing.Size(126, 17);
			_excludeZerosCheckBox.TabIndex = 18;
			_excludeZerosCheckBox.Text = "rankingExcludeZeros";
			_excludeZerosCheckBox.UseVisualStyleBackColor = true;
			// 
			// _levelCombo
			// 
			_levelCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			_levelCombo.DropDownHeight = 159;
			_levelCombo.FormattingEnabled = true;
			_levelCombo.IntegralHeight = false;
			_levelCombo.Location = new System.Drawing.Point(6, 118);
			_levelCombo.Name = "_levelCombo";
			_levelCombo.Size = new System.Drawing.Size(387, 21);
			_levelCombo.TabIndex = 5;
			// 
			// _showHeadingsCheckBox
			// 
			_showHeadingsCheckBox.AutoSize = true;
			_showHeadingsCheckBox.Checked = true;
			_showHeadingsCheckBox.CheckState = CheckState.Checked;
			_showHeadingsCheckBox.Location = new System.Drawing.Point(6, 327);
			_showHeadingsCheckBox.Name = "_showHeadingsCheckBox";
			_showHeadingsCheckBox.Size = new System.Drawing.Size(133, 17);
			_showHeadingsCheckBox.TabIndex = 14;
			_showHeadingsCheckBox.Text = "rankingShowHeadings";
			_showHeadingsCheckBox.UseVisualStyleBackColor = true;
			// 
			// _showTitleCheckBox
			// 
			_showTitleCheckBox.AutoSize = true;
			_showTitleCheckBox.Checked = true;
			_showTitleCheckBox.CheckState = CheckState.Checked;
			_showTitleCheckBox.Location = new System.Drawing.Point(6, 304);
			_showTitleCheckBox.Name = "_showTitleCheckBox";
			_showTitleCheckBox.Size = new System.Drawing.Size(108, 17);
			_showTitleCheckBox.TabIndex = 13;
			_showTitleCheckBox.Text = "rankingShowTitle";
			_showTitleCheckBox.UseVisualStyleBackColor = true;
			// 
			// _showTotalsCheckBox
			// 
			_showTotalsCheckBox.AutoSize = true;
			_showTotalsCheckBox.Checked = true;
			_showTotalsCheckBox.CheckState = CheckState.Checked;
			_showTotalsCheckBox.Location = new System.Drawing.Point(199, 327);
			_showTotalsCheckBox.Name = "_showTotalsCheckBox";
			_showTotalsCheckBox.Size = new System.Drawing.Size(117, 17);
			_showTotalsCheckBox.TabIndex = 15;
			_showTotalsCheckBox.Text = "rankingShowTotals";
			_showTotalsCheckBox.UseVisualStyleBackColor = true;
			// 
			// _showCumulativePercentCheckBox
			// 
			_showCumulativePercentCheckBox.AutoSize = true;
			_showCumulativePercentCheckBox.Location = new System.Drawing.Point(199, 350);
			_showCumulativePercentCheckBox.Name = "_showCumulativePercentCheckBox";
			_showCumulativePercentCheckBox.Size = new System.Drawing.Size(177, 17);
			_showCumulativePercentCheckBox.TabIndex = 17;
			_showCumulativePercentCheckBox.Text = "rankingShowCumulativePercent";
			_showCumulativePercentCheckBox.UseVisualStyleBackColor = true;
			// 
			// _measureLabel
			// 
			_measureLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			_measureLabel.AutoSize = true;
			_measureLabel.Location = new System.Drawing.Point(3, 147);
			_measureLabel.Name = "_measureLabel";
			_measureLabel.Size = new System.Drawing.Size(83, 13);
			_measureLabel.TabIndex = 6;
			_measureLabel.Text = "rankingMeasure";
			// 
			// _measureCombo
			// 
			_measureCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			_measureCombo.DropDownHeight = 159;
			_measureCombo.FormattingEnabled = true;
			_measureCombo.IntegralHeight = false;
			_measureCombo.Location = new System.Drawing.Point(6, 163);
			_measureCombo.Name = "_measureCombo";
			_measureCombo.ShowKpis = false;
			_measureCombo.Size = new System.Drawing.Size(387, 21);
			_measureCombo.TabIndex = 7;
			// 
			// _cancelButton
			// 
			_cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			_cancelButton.DialogResult = DialogResult.Cancel;
			_cancelButton.Location = new System.Drawing.Point(649, 422);
			_cancelButton.Name = "_cancelButton";
			_cancelButton.Size = new System.Drawing.Size(75, 23);
			_cancelButton.TabIndex = 2;
			_cancelButton.Text = "Cancel";
			_cancelButton.UseVisualStyleBackColor = true;
			// 
			// _okButton
			// 
			_okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			_okButton.Location = new System.Drawing.Point(568, 422);
			_okButton.Name = "_okButton";
			_okButton.Size = new System.Drawing.Size(75, 23);
			_okButton.TabIndex = 1;
			_okButton.Text = "OK";
			_okButton.UseVisualStyleBackColor = true;
			_okButton.Click += _okButton_Click;
			// 
			// _sliceControl
			// 
			_sliceControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			_sliceControl.HideRangeSelector = false;
			_sliceControl.Location = new System.Drawing.Point(3, 3);
			_sliceControl.Name = "_sliceControl";
			_sliceControl.ShowKpis = false;
			_sliceControl.Size = new System.Drawing.Size(306, 398);
			_sliceControl.TabIndex = 0;
			// 
			// _splitContainer
			// 
			_splitContainer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			_splitContainer.Location = new System.Drawing.Point(12, 12);
			_splitContainer.Name = "_splitContainer";
			// 
			// _splitContainer.Panel1
			// 
			_splitContainer.Panel1.Controls.Add(panel1);
			_splitContainer.Panel1.Controls.Add(ddlbSelType);
			_splitContainer.Panel1.Controls.Add(_locationPicker);
			_splitContainer.Panel1.Controls.Add(_measureCombo);
			_splitContainer.Panel1.Controls.Add(_levelCombo);
			_splitContainer.Panel1.Controls.Add(_showTotalsCheckBox);
			_splitContainer.Panel1.Controls.Add(_hierarchyCombo);
			_splitContainer.Panel1.Controls.Add(_showTitleCheckBox);
			_splitContainer.Panel1.Controls.Add(_topOrButtom_topRadio);
			_splitContainer.Panel1.Controls.Add(_excludeNullsCheckBox);
			_splitContainer.Panel1.Controls.Add(_excludeZerosCheckBox);
			_splitContainer.Panel1.Controls.Add(_topOrButtom_bottomRadio);
			_splitContainer.Panel1.Controls.Add(_showHeadingsCheckBox);
			_splitContainer.Panel1.Controls.Add(_showCumulativePercentCheckBox);
			_splitContainer.Panel1.Controls.Add(_countUpDown);
			_splitContainer.Panel1.Controls.Add(_showPercentCheckBox);
			_splitContainer.Panel1.Controls.Add(_locationLabel);
			_splitContainer.Panel1.Controls.Add(_hierarchyLabel);
			_splitContainer.Panel1.Controls.Add(_topOrBottomLabel);
			_splitContainer.Panel1.Controls.Add(_measureLabel);
			_splitContainer.Panel1.Controls.Add(_countLabel);
			_splitContainer.Panel1MinSize = 275;
			// 
			// _splitContainer.Panel2
			// 
			_splitContainer.Panel2.Controls.Add(_sliceControl);
			_splitContainer.Size = new System.Drawing.Size(712, 404);
			_splitContainer.SplitterDistance = 396;
			_splitContainer.TabIndex = 0;
			// 
			// panel1
			// 
			panel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			panel1.Controls.Add(rdoRankType);
			panel1.Controls.Add(rdoRankAsLevel);
			panel1.Location = new System.Drawing.Point(6, 96);
			panel1.Name = "panel1";
			panel1.Size = new System.Drawing.Size(387, 21);
			panel1.TabIndex = 4;
			// 
			// rdoRankType
			// 
			rdoRankType.AutoSize = true;
			rdoRankType.Location = new System.Drawing.Point(191, 3);
			rdoRankType.Name = "rdoRankType";
			rdoRankType.Size = new System.Drawing.Size(111, 17);
			rdoRankType.TabIndex = 1;
			rdoRankType.Text = "rankingBySelType";
			rdoRankType.UseVisualStyleBackColor = true;
			rdoRankType.CheckedChanged += rdoRankType_CheckedChanged;
			// 
			// rdoRankAsLevel
			// 
			rdoRankAsLevel.AutoSize = true;
			rdoRankAsLevel.Checked = true;
			rdoRankAsLevel.Location = new System.Drawing.Point(3, 3);
			rdoRankAsLevel.Name = "rdoRankAsLevel";
			rdoRankAsLevel.Size = new System.Drawing.Size(86, 17);
			rdoRankAsLevel.TabIndex = 0;
			rdoRankAsLevel.TabStop = true;
			rdoRankAsLevel.Text = "rankingLevel";
			rdoRankAsLevel.UseVisualStyleBackColor = true;
			rdoRankAsLevel.CheckedChanged += rdoRankAsLevel_CheckedChanged;
			// 
			// ddlbSelType
			// 
			ddlbSelType.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			ddlbSelType.BorderStyle = BorderStyle.Fixed3D;
			ddlbSelType.Location = new System.Drawing.Point(6, 118);
			ddlbSelType.MaximumSize = new System.Drawing.Size(1000, 20);
			ddlbSelType.MinimumSize = new System.Drawing.Size(4, 20);
			ddlbSelType.Name = "ddlbSelType";
			ddlbSelType.Size = new System.Drawing.Size(387, 20);
			ddlbSelType.TabIndex = 5;
			ddlbSelType.Visible = false;
			// 
			// _excludeNullsCheckBox
			// 
			_excludeNullsCheckBox.AutoSize = true;
			_excludeNullsCheckBox.Checked = true;
			_excludeNullsCheckBox.CheckState = CheckState.Checked;
			_excludeNullsCheckBox.Location = new System.Drawing.Point(199, 373);
			_excludeNullsCheckBox.Name = "_excludeNullsCheckBox";
			_excludeNullsCheckBox.Size = new System.Drawing.Size(122, 17);
			_excludeNullsCheckBox.TabIndex = 19;
			_excludeNullsCheckBox.Text = "rankingExcludeNulls";
			_excludeNullsCheckBox.UseVisualStyleBackColor = true;
			// 
			// InsertRankingForm
			// 
			AcceptButton = _okButton;
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = _cancelButton;
			ClientSize = new System.Drawing.Size(736, 457);
			Controls.Add(_splitContainer);
			Controls.Add(_okButton);
			Controls.Add(_cancelButton);
			Name = "InsertRankingForm";
			Text = "rankingInsertForm";
			Controls.SetChildIndex(butBaseHelp, 0);
			Controls.SetChildIndex(_cancelButton, 0);
			Controls.SetChildIndex(_okButton, 0);
			Controls.SetChildIndex(_splitContainer, 0);
			((System.ComponentModel.ISupportInitialize)_countUpDown).EndInit();
			_splitContainer.Panel1.ResumeLayout(false);
			_splitContainer.Panel1.PerformLayout();
			_splitContainer.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)_splitContainer).EndInit();
			_splitContainer.ResumeLayout(false);
			panel1.ResumeLayout(false);
			panel1.PerformLayout();
			ResumeLayout(false);
		}
		#endregion
	}
}
