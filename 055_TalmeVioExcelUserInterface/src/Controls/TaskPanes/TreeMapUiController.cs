/*
 * Loads a treemap and its report into the designer controls, keeps the number and level pickers in
 * step as axis hierarchies change, and writes the choices back on request. InitUi must run before
 * the rest, since _treemap and _report feed every later step; Clear drops both again. Selecting a
 * hierarchy on a single-hierarchy axis points the member selection control at it and raises
 * HierarchySelected. ApplyChanges relies on the values hierarchy and size member that
 * ValidateReport checks for, so validation comes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using Treemap = TalmeVio.Model.Treemap;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
	/// <summary>
	/// Runs the treemap designer's controls over a copy of the treemap and its report. The
	/// hierarchy on the values (columns) axis gives the numbers: its first member selection is
	/// the size, the second the colour, the rest extra values. The rows hierarchy gives the
	/// areas, the pages hierarchy the groups, and the layout says whether descendants or pages are
	/// shown. Axis controls move hierarchies on the report themselves; ApplyChanges writes the
	/// rest.
	/// </summary>
	public class TreeMapUiController
	{
		/// <summary>
		/// Separates extra value names in the text box: UpdateNumberPickers joins with it and
		/// ApplyChanges splits on it, so X and Y show as "X;Y".
		/// </summary>
		private const char ExtraSeparator = ';';

		private readonly WorkbookSet _wbs;
		private readonly Workbook _wb;
		private readonly AxisTreeViewWithMeasureGroupSelector _axisUnused;
		private readonly AxisTreeView _axisFilters;
		private readonly SingleDimensionAxis _axisValues, _axisRows, _axisPages;
		private readonly LevelTreeViewComboBox _cboDescendantsLevel;
		private readonly System.Windows.Forms.RadioButton _rdRowsOnly, _rdRowsAndDescendants, _rdRowsAndPages;
		private readonly MemberDDLBWithRangePicker _memSize, _memColor;
		private readonly Button _btnMoreNumbers;
		private readonly TextBox _txtMoreNumbers;
		private readonly MemberSelectionControl _memberSelection;
		private Treemap _treemap;
		private Report _report;

		public TreeMapUiController(WorkbookSet workbookSet, Workbook workbook,
			AxisTreeViewWithMeasureGroupSelector axisUnused, AxisTreeView axisFilters,
			SingleDimensionAxis axisValues, SingleDimensionAxis axisRows, SingleDimensionAxis axisPages,
			LevelTreeViewComboBox cboDescendantsLevel, System.Windows.Forms.RadioButton rdRowsOnly, System.Windows.Forms.RadioButton rdRowsAndDescendants, System.Windows.Forms.RadioButton rdRowsAndPages,
			MemberDDLBWithRangePicker memSize, MemberDDLBWithRangePicker memColor,
			Button btnMoreNumbers, TextBox txtMoreNumbers, MemberSelectionControl memberSelection)
		{
			_wbs = workbookSet;
			_wb = workbook;
			_axisUnused = axisUnused;
			_axisFilters = axisFilters;
			_axisValues = axisValues;
			_axisRows = axisRows;
			_axisPages = axisPages;
			_cboDescendantsLevel = cboDescendantsLevel;
			_rdRowsOnly = rdRowsOnly;
			_rdRowsAndDescendants = rdRowsAndDescendants;
			_rdRowsAndPages = rdRowsAndPages;
			_memSize = memSize;
			_memColor = memColor;
			_btnMoreNumbers = btnMoreNumbers;
			_txtMoreNumbers = txtMoreNumbers;
			_memberSelection = memberSelection;

			// All three single-hierarchy axes share the same two handlers, which tell the axes
			// apart by sender.
			foreach (var axis in new[] { _axisValues, _axisRows, _axisPages })
			{
				axis.DimensionSelected += Axis_DimensionSelected;
				axis.DimensionChanged += Axis_DimensionChanged;
			}
			// The level combo is usable only while the descendants layout is chosen.
			_rdRowsAndDescendants.CheckedChanged += (s, e) => _cboDescendantsLevel.Enabled = _rdRowsAndDescendants.Checked;
			// Adds the member picked for the colour as one more value, so extra values are picked
			// with the same member tree.
			_btnMoreNumbers.Click += (s, e) => AddExtraNumber(_memColor.UniqueName);
		}

		/// <summary>Raised with the unique name of the hierarchy whose selections are now edited.</summary>
		public event EventHandler<EventArgs<string>> HierarchySelected;

		/// <summary>
		/// Reads _report, so it is usable only between InitUi and Clear.
		/// </summary>
		private Connection Connection => _report.Connection;

		public void InitUi(Treemap treemap, Report report)
		{
			_treemap = treemap;
			_report = report;
			DataEngine de = _wbs.DataEngine;

			// The unused and filter axes take the whole axis, while values, rows and pages each
			// take one hierarchy through InitAxis.
			_axisUnused.SetOlapContext(de, Connection, report.Axes[Axes.Unused], _wbs.UserSettings);
			_axisFilters.SetOlapContext(de, Connection, report.Axes[Axes.Filters], _wbs.UserSettings);
			InitAxis(_axisValues, Axes.Columns);
			InitAxis(_axisRows, Axes.Rows);
			InitAxis(_axisPages, Axes.Pages);

			// At most one radio matches the layout; if none does, all stay unchecked and
			// ApplyChanges later writes Row.
			_rdRowsOnly.Checked = treemap.Layout == Treemap.ReportLayoutTypes.Row;
			_rdRowsAndDescendants.Checked = treemap.Layout == Treemap.ReportLayoutTypes.RowAndDescendants;
			_rdRowsAndPages.Checked = treemap.Layout == Treemap.ReportLayoutTypes.RowAndPage;
			// These run after the radios are set because UpdateDescendantsLevel reads the
			// descendants radio to enable its combo.
			UpdateDescendantsLevel();
			UpdateNumberPickers();
			// Nothing is edited in the member selection control until a hierarchy is selected on
			// an axis.
			_memberSelection.Clear();
		}

		private void InitAxis(SingleDimensionAxis axis, Axes id)
		{
			axis.InitSingleDimensionAxis(_wbs, _report);
			axis.Axes = id;
		}

		public void Clear()
		{
			_treemap = null;
			_report = null;
			_axisUnused.Clear();
			_axisFilters.Clear();
			_cboDescendantsLevel.Clear();
			_memSize.Clear();
			_memColor.Clear();
			_txtMoreNumbers.Text = string.Empty;
			_memberSelection.Clear();
		}

		/// <summary>
		/// Null when there is no report or the axis holds no hierarchy.
		/// </summary>
		private Dimension FirstDimension(Axes axis) => _report?.Axes[axis].Dimensions.FirstOrDefault();

		private void UpdateDescendantsLevel()
		{
			Dimension rows = FirstDimension(Axes.Rows);
			if (rows == null)
			{
				_cboDescendantsLevel.Clear();
				return;
			}
			_cboDescendantsLevel.SetOlapContext(_wbs.DataEngine, Connection, rows.UniqueName, _wbs.UserSettings);
			_cboDescendantsLevel.UniqueName = _treemap.DescendantsAtLevel;
			_cboDescendantsLevel.Enabled = _rdRowsAndDescendants.Checked;
		}

		/// <summary>Points the size and colour pickers at the values hierarchy and shows its current selections.</summary>
		private void UpdateNumberPickers()
		{
			Dimension values = FirstDimension(Axes.Columns);
			_memSize.Clear();
			_memColor.Clear();
			_txtMoreNumbers.Text = string.Empty;
			// Without a values hierarchy all number pickers stay cleared and disabled.
			_memSize.Enabled = _memColor.Enabled = _btnMoreNumbers.Enabled = _txtMoreNumbers.Enabled = values != null;
			if (values == null)
				return;
			_memSize.SetOlapContext(_wbs, Connection, values.UniqueName, _wb);
			_memColor.SetOlapContext(_wbs, Connection, values.UniqueName, _wb);
			// Example: selections S, C, X, Y give size S, colour C and the text "X;Y"; a selection
			// with no Item gives a null name.
			var names = values.MemberSelections.Select(s => s.Item?.UniqueName).ToList();
			if (names.Count > 0)
				_memSize.UniqueName = names[0];
			if (names.Count > 1)
				_memColor.UniqueName = names[1];
			// With two or fewer selections Skip(2) is empty and the text stays empty.
			_txtMoreNumbers.Text = string.Join(ExtraSeparator.ToString(), names.Skip(2));
		}

		private void AddExtraNumber(string uniqueName)
		{
			if (string.IsNullOrEmpty(uniqueName))
				return;
			// Empty text takes the name alone, otherwise it is appended: "A" then "B" gives "A;B".
			_txtMoreNumbers.Text = string.IsNullOrEmpty(_txtMoreNumbers.Text) ? uniqueName : _txtMoreNumbers.Text + ExtraSeparator + uniqueName;
		}

		private void Axis_DimensionSelected(object sender, EventArgs e)
		{
			string uniqueName = ((SingleDimensionAxis)sender).DimensionUniqueName;
			// An empty name gives a null hierarchy, which clears and disables the member selection
			// control.
			Dimension hierarchy = string.IsNullOrEmpty(uniqueName) ? null : _report?.FindDimension(uniqueName);
			_memberSelection.SetContext(_wbs, _wb, _report?.Connection, hierarchy);
			HierarchySelected?.Invoke(this, new EventArgs<string>(uniqueName));
		}

		private void Axis_DimensionChanged(object sender, EventArgs e)
		{
			if (_report == null)
				return;
			// Only rows and values changes refresh pickers; a values change resets them from the
			// report, dropping any size or colour picked but not yet applied.
			if (sender == _axisRows)
				UpdateDescendantsLevel();
			else if (sender == _axisValues)
				UpdateNumberPickers();
		}

		/// <summary>False, with the reason, when the treemap cannot be drawn from the current choices.</summary>
		public bool ValidateReport(out string msgIfInvalid)
		{
			// The checks run in order and only the first failure is reported.
			msgIfInvalid = null;
			if (_report == null)
				msgIfInvalid = "There is no treemap to design.";
			else if (FirstDimension(Axes.Rows) == null)
				msgIfInvalid = "Put a hierarchy on the rows.";
			else if (FirstDimension(Axes.Columns) == null)
				msgIfInvalid = "Put a hierarchy on the values.";
			else if (string.IsNullOrEmpty(_memSize.UniqueName))
				msgIfInvalid = "Pick the member that gives the size.";
			else if (_rdRowsAndPages.Checked && FirstDimension(Axes.Pages) == null)
				msgIfInvalid = "Put a hierarchy on the pages.";
			else if (_rdRowsAndDescendants.Checked && string.IsNullOrEmpty(_cboDescendantsLevel.UniqueName))
				msgIfInvalid = "Pick the level down to which descendants are shown.";
			return msgIfInvalid == null;
		}

		/// <summary>Writes the layout and the size, colour and extra members into the treemap copy.</summary>
		public void ApplyChanges()
		{
			// ValidateReport's checks are the preconditions here: a values hierarchy and a size
			// member must exist.
			if (_report == null)
				return;

			_treemap.Layout = _rdRowsAndDescendants.Checked ? Treemap.ReportLayoutTypes.RowAndDescendants
				: _rdRowsAndPages.Checked ? Treemap.ReportLayoutTypes.RowAndPage
				: Treemap.ReportLayoutTypes.Row;
			// The level is kept only for the descendants layout; other layouts store null.
			_treemap.DescendantsAtLevel = _rdRowsAndDescendants.Checked ? _cboDescendantsLevel.UniqueName : null;

			Dimension values = FirstDimension(Axes.Columns);
			// Size is always first; colour goes second only when picked, so with none the first
			// extra takes second place and is read back as the colour by UpdateNumberPickers.
			var names = new List<string> { _memSize.UniqueName };
			if (!string.IsNullOrEmpty(_memColor.UniqueName))
				names.Add(_memColor.UniqueName);
			// Empty parts are dropped and the rest trimmed: "A; B;;" gives A and B.
			names.AddRange(_txtMoreNumbers.Text.Split(new[] { ExtraSeparator }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()));

			// The selections are replaced wholesale, each as a single member built from its unique
			// name.
			values.MemberSelections.Clear();
			foreach (string name in names)
				values.MemberSelections.Add(new MemberSelection(_wbs.DataEngine.InitMember(Connection, name), MemberSelectionType.Member, 0));

			// One aggregate and format per extra value, so the lists stay as long as the extras.
			int extras = Math.Max(0, names.Count - 2);
			// Short lists are padded with defaults and long ones cut, so entries for positions
			// still in use keep their settings.
			while (_treemap.ExtraValueFieldAggregates.Count < extras)
				_treemap.ExtraValueFieldAggregates.Add(default(AggregateTypes));
			while (_treemap.ExtraValueFieldFormatStrings.Count < extras)
				_treemap.ExtraValueFieldFormatStrings.Add(null);
			if (_treemap.ExtraValueFieldAggregates.Count > extras)
				_treemap.ExtraValueFieldAggregates.RemoveRange(extras, _treemap.ExtraValueFieldAggregates.Count - extras);
			if (_treemap.ExtraValueFieldFormatStrings.Count > extras)
				_treemap.ExtraValueFieldFormatStrings.RemoveRange(extras, _treemap.ExtraValueFieldFormatStrings.Count - extras);
		}
	}
}
