/*
 * Hosts a COM-visible task pane that edits a small-multiple chart on a working copy of the
 * controller's chart. SetContext stores the workbook set, workbook and controller and calls
 * UpdateControls, which rebuilds the copy, lays out its report dimensions and fills every
 * container, picker and toolbar button from it. The user drags cube hierarchies between the tree
 * view, the header container, four single-hierarchy axis containers and the value-hierarchy label,
 * and picks Y, X and Z value members. Each handler edits the copy's report axes and axis name
 * lists, removes a moved hierarchy from the other axes, then calls DoAutoApply, which either
 * validates and pushes the copy through the controller or only shows validation errors. The
 * UpdatingUI flag is raised whenever controls are filled in code, so their change events do not
 * write back into the copy.
 */
namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
	using Forms;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Drawing;
	using System.Linq;
	using System.Runtime.InteropServices;
	using ViewModel.Forms;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Excel.Model;
	using TalmeVio.Model;
	using TalmeVio.Model.Charting;
	using TalmeVio.Resources;
	using OlapObjectType = TalmeVio.View.OlapObjectType;
	using SmallMultipleChart = TalmeVio.Excel.Model.SmallMultipleChart;
	using Workbook = TalmeVio.Excel.Model.Workbook;
	using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

	[ComVisible(true)]
	[Guid("43C8524D-D8A0-47a2-A036-456DB9EBF6B2")]
	[ProgId("TalmeVio.Excel.UserInterface.SmallMultiplePane"),
	ComDefaultInterface(typeof(ISmallMultiplePane))]
	[ClassInterface(ClassInterfaceType.None)]
	public partial class SmallMultiplePane : CustomTaskPaneBase, ISmallMultiplePane
	{
		/// <summary>
		/// Raised while the pane fills controls itself; handlers return early and DoAutoApply does
		/// nothing while it is set. This stops values loaded into the controls from being written
		/// back or applied.
		/// </summary>
		private bool UpdatingUI = false;
		private WorkbookSet _workbookset;
		private Workbook _workbook;
		private TalmeVio.Controller.SmallMultipleChartController _controller;
		/// <summary>
		/// Working copy that all edits change; it reaches the workbook only through ApplyChanges.
		/// UpdateControls replaces it and Clear sets it to null, which ValidateChart treats as
		/// invalid.
		/// </summary>
		private SmallMultipleChart _chartCopy;
		private TalmeVio.Data.ReportDefinition.Report _reportForDragDrop;
		private System.Windows.Forms.Button _applyButton;
		private CubeTreeView _hierarchiesTreeView;
		private System.Windows.Forms.CheckBox chkAutoApply;
		/// <summary>
		/// One error provider per validated control, so ValidateChart can set and clear each
		/// message on its own.
		/// </summary>
		private System.Windows.Forms.ErrorProvider errCategories;
		private System.Windows.Forms.ErrorProvider errXYZHierarchy;
		private System.Windows.Forms.ErrorProvider errXMember;
		private System.Windows.Forms.ErrorProvider errYMember;
		private System.Windows.Forms.ErrorProvider errZMember;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripButton btnNonEmptyChartAreaColumns;
		private System.Windows.Forms.ToolStripButton btnNonEmptyChartAreaRows;
		private System.Windows.Forms.ToolStripButton btnNonEmptySeries;
		private System.Windows.Forms.ToolStripButton btnNonEmptyCategories;
		private System.Windows.Forms.Label lblGradient;
		private System.Windows.Forms.Label lblXAxis;
		private System.Windows.Forms.Label lblYAxis;
		private MemberDDLBWithRangePicker zAxisMember;
		private MemberDDLBWithRangePicker yAxisMember;
		private MemberDDLBWithRangePicker xAxisMember;
		private RoundedPanel _xyzHierarchyPanel;
		private SingleHierarchyAxisLabel xyzHierarchy;
		private System.Windows.Forms.CheckBox chkWrapAreas;
		private System.Windows.Forms.PictureBox pictureBox1;
		private DimensionControlFlowContainer _RowsDimensions;
		private DimensionControlFlowContainer _ColumnsDimensions;
		private DimensionControlFlowContainer _PagesDimensions;
		private DimensionControlFlowContainer _SectionsDimensions;
		private DimensionControlFlowContainer _HeadersDimensions;
		private System.Windows.Forms.PictureBox pictureBox5;
		private System.Windows.Forms.PictureBox pictureBox4;
		private System.Windows.Forms.PictureBox pictureBox3;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.SplitContainer splitContainer1;
		private SmallMultipleChartTypePicker smallMultipleChartTypePicker1;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.CheckBox chkUseZValue;
		private TalmeVio.Excel.UserInterface.Controls.ColourPicker.GradientPicker gradientPicker;
		private System.Windows.Forms.SplitContainer splitContainer2;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripButton btnProperties;
		private RoundedPanel roundedPanel1;
		private RoundedPanel roundedPanel2;
		private RoundedPanel roundedPanel3;
		private RoundedPanel roundedPanel6;
		private RoundedPanel roundedPanel4;
		private RoundedPanel roundedPanel5;
		private RoundedPanel roundedPanel7;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripButton btnViewData;

		/// <inheritdoc/>
		public override void Initialise(int dockPosition)
		{
			base.Initialise(dockPosition);

			// Controls are created here rather than in a constructor, so every control field stays
			// null until Initialise has run.
			InitializeComponent();

			// The categories container gets its icon inside its right edge, with a padding of
			// minus 20 pixels, instead of the left-side placement SetupError gives the other
			// controls.
			errCategories.SetIconAlignment(this._ColumnsDimensions, System.Windows.Forms.ErrorIconAlignment.MiddleRight);
			errCategories.SetIconPadding(this._ColumnsDimensions, -20);

			SetupError(errXYZHierarchy, this._xyzHierarchyPanel);
			SetupError(errXMember, this.xAxisMember);
			SetupError(errYMember, this.yAxisMember);
			SetupError(errZMember, this.zAxisMember);

			// Measures and the measures level cannot be picked as X, Y or Z members.
			OlapObjectType[] unselectables = new OlapObjectType[] { OlapObjectType.MEASURES_HIERARCHY_LEVEL, OlapObjectType.Measure };
			xAxisMember.UnselectableNodeTypes.AddRange(unselectables);
			yAxisMember.UnselectableNodeTypes.AddRange(unselectables);
			zAxisMember.UnselectableNodeTypes.AddRange(unselectables);

			Forms.BaseForm.UpdateControls(this.Controls);
		}

		/// <summary>
		/// Puts the error icon on the control's left with two pixels of padding.
		/// </summary>
		private static void SetupError(System.Windows.Forms.ErrorProvider err, System.Windows.Forms.Control ctrl)
		{
			err.SetIconAlignment(ctrl, System.Windows.Forms.ErrorIconAlignment.MiddleLeft);
			err.SetIconPadding(ctrl, 2);
		}

		/// <inheritdoc/>
		public void SetContext(WorkbookSet workbookset, Workbook workbook, TalmeVio.Controller.SmallMultipleChartController controller)
		{
			this.SetContext(workbookset, workbook, controller, false);
		}

		/// <inheritdoc/>
		public void SetContext(TalmeVio.Model.WorkbookSet workbookset, TalmeVio.Model.Workbook workbook, TalmeVio.Controller.SmallMultipleChartController controller, bool forceUpdate)
		{
			// Skips the rebuild when the same workbook set and controller are passed again, unless
			// forceUpdate is set. The workbook argument plays no part in this check.
			if (!forceUpdate && ReferenceEquals(workbookset, _workbookset) && ReferenceEquals(controller, _controller))
				return;

			// The casts throw InvalidCastException when the arguments are not the Excel model
			// subclasses.
			_workbookset = (WorkbookSet)workbookset;
			_workbook = (Workbook)workbook;
			_controller = controller;

			smallMultipleChartTypePicker1.DataEngine = _workbookset?.DataEngine;
			if (_workbookset != null)
			{
				// Setting Checked raises chkAutoApply_CheckedChanged. With the flag up, its
				// DoAutoApply call does nothing, though the handler still updates the Apply button
				// and stores the same value back.
				UpdatingUI = true;
				chkAutoApply.Checked = _workbookset.UserSettings.TaskPaneAutoApply;
				UpdatingUI = false;

				gradientPicker.Init(_workbookset);
			}

			// Runs after the controls are filled so the error icons match the new copy. When there
			// is no context, Clear has nulled the copy, so this only removes the icons.
			UpdateControls();
			ValidateChart();
		}

		/// <inheritdoc/>
		public void UpdateControls()
		{
			try
			{
				// Every control update below runs with the flag up, and the finally block lowers
				// it even if copying the chart or building the report throws.
				this.UpdatingUI = true;

				// Re-enables a pane an earlier Clear disabled; with no context, Clear disables it
				// again straight away.
				this.Enabled = true;
				if (_workbookset == null || _controller == null)
				{
					Clear();
					return;
				}

				// A fresh copy is made on each refresh, so edits not yet applied are lost whenever
				// the pane is rebuilt.
				_chartCopy = new SmallMultipleChart();
				CopyChart((SmallMultipleChart)_controller.Chart, _chartCopy);

				SetChartTypeComboFromChart();

				// Axis containers, member pickers and the non-empty buttons are filled only for
				// cube data. For other sources only the wrap, gradient and legend state below are
				// refreshed.
				if (_chartCopy.DataSourceType == DataSourceTypes.Cube)
				{
					// Dimensions are placed on report axes before the containers read them,
					// because InitDimCombos finds them by unique name in this same report.
					SetupInitialDimPositions(_chartCopy);

					this._reportForDragDrop = _controller.DataEngine.BuildReport(_chartCopy.Report.Connection, false);

					InitHeaderDimCombos(_chartCopy);
					InitDimCombos(_ColumnsDimensions, _chartCopy, _chartCopy.CategoryAxis);
					InitDimCombos(_RowsDimensions, _chartCopy, _chartCopy.SeriesAxis);
					InitDimCombos(_PagesDimensions, _chartCopy, _chartCopy.ChartAreaColumnAxis);
					InitDimCombos(_SectionsDimensions, _chartCopy, _chartCopy.ChartAreaRowAxis);

					_hierarchiesTreeView.SetOlapContext(_controller.DataEngine, _chartCopy.Report.Connection, _workbookset.UserSettings);

					chkUseZValue.Checked = _chartCopy.HasZValues;
					xyzHierarchy.SetContext(this._workbookset.DataEngine, this._chartCopy.Report.Axes[Axes.X], TextResources.GetString("smXYZHierarchy"));
					SetupXYZMemberPickers();
					EnableZSelector();
					smallMultipleChartTypePicker1.Connection = _chartCopy.Report.Connection;

					btnNonEmptyCategories.Checked = _chartCopy.CategoryAxis.NonEmpty;
					btnNonEmptySeries.Checked = _chartCopy.SeriesAxis.NonEmpty;
					btnNonEmptyChartAreaColumns.Checked = _chartCopy.ChartAreaColumnAxis.NonEmpty;
					btnNonEmptyChartAreaRows.Checked = _chartCopy.ChartAreaRowAxis.NonEmpty;
				}

				chkWrapAreas.Checked = _chartCopy.WrapChartAreas;
				gradientPicker.Gradient = _chartCopy.ValueColorGradient;
				// Passing true keeps the legend setting stored in the chart and only recomputes
				// whether wrapping can be turned on.
				HierarchiesMoved(true);
			}
			finally
			{
				this.UpdatingUI = false;
			}
		}

		/// <summary>
		/// Lays out the report from the chart definition. Dimensions on the X, Y, Z and filter axes
		/// go to rows, then each hierarchy named by the four chart axes goes to columns, then the
		/// value hierarchy, if set, goes to X. The parameter hides the field of the same name, but
		/// UpdateControls passes that field, so XYZHierarchyChanged works on the same object.
		/// </summary>
		private void SetupInitialDimPositions(SmallMultipleChart _chartCopy)
		{
			SetupInitialAxisPositions(_chartCopy, Axes.X);
			SetupInitialAxisPositions(_chartCopy, Axes.Y);
			SetupInitialAxisPositions(_chartCopy, Axes.Z);
			SetupInitialAxisPositions(_chartCopy, Axes.Filters);
			SetupInitialAxisPositions(_chartCopy, Axes.Filters);
			SetupInitialAxisPositions(_chartCopy, _chartCopy.CategoryAxis);
			SetupInitialAxisPositions(_chartCopy, _chartCopy.SeriesAxis);
			SetupInitialAxisPositions(_chartCopy, _chartCopy.ChartAreaColumnAxis);
			SetupInitialAxisPositions(_chartCopy, _chartCopy.ChartAreaRowAxis);
			// The value hierarchy ends on Axes.X, the axis xyzHierarchy is bound to. Its stored
			// member selections are then pushed into the pickers.
			if (!String.IsNullOrEmpty(_chartCopy.XYZHierarchy))
			{
				var dim = _chartCopy.Report.FindDimension(_chartCopy.XYZHierarchy);
				dim.Move(Axes.X);
				XYZHierarchyChanged();
			}

		}

		/// <summary>
		/// Only an enabled picker takes the selection and returns true, so the caller moves to the
		/// next stored selection only when one was used.
		/// </summary>
		private static bool SetXYZMember(MemberSelection sel, MemberDDLBWithRangePicker picker)
		{
			if (picker.Enabled)
			{
				picker.SetSelectionItem(sel.Item);
				return true;
			}
			return false;
		}

		private void XYZHierarchyChanged()
		{
			SetupXYZMemberPickers();
		}

		private void SetupXYZMemberPickers()
		{
			// All three pickers are rebound to the current value hierarchy, or to none, before any
			// selection is restored.
			xAxisMember.SetOlapContext(_workbookset, _chartCopy.Report.Connection, _chartCopy.XYZHierarchy);
			yAxisMember.SetOlapContext(_workbookset, _chartCopy.Report.Connection, _chartCopy.XYZHierarchy);
			zAxisMember.SetOlapContext(_workbookset, _chartCopy.Report.Connection, _chartCopy.XYZHierarchy);

			if (string.IsNullOrEmpty(this._chartCopy.XYZHierarchy))
			{
				xAxisMember.SetSelectionItem(null);
				yAxisMember.SetSelectionItem(null);
				zAxisMember.SetSelectionItem(null);
			}
			else
			{
				// Enabled states must be set before restoring, because SetXYZMember skips disabled
				// pickers.
				EnableXYZMemberPickers();

				var dims = _chartCopy.Report.FindDimension(_chartCopy.XYZHierarchy);
				int current = 0;

				// Selections are handed out in Y, X, Z order, the order GatherXYZMembers writes
				// them. With two stored selections on a custom chart type with Z values that is
				// not an XY chart, X is disabled, so they go to Y and Z. On an XY chart with no Z
				// values, they go to Y and X.
				var pickers = new[] { yAxisMember, xAxisMember, zAxisMember };
				for (int p = 0; p < pickers.Length && current < dims.MemberSelections.Count; p++)
				{
					if (SetXYZMember(dims.MemberSelections[current], pickers[p]))
					{
						current++;
					}
				}
			}
			// Runs again so the branch with no value hierarchy also disables the pickers.
			EnableXYZMemberPickers();
			// Writes the picker contents back to the dimension. Stored selections that found no
			// enabled picker are dropped here.
			GatherXYZMembers();
		}

		/// <summary>
		/// With no value hierarchy all three pickers are off. Otherwise Y is always on, X only for
		/// XY charts, and Z only for a custom chart type with Z values.
		/// </summary>
		private void EnableXYZMemberPickers()
		{
			if (String.IsNullOrEmpty(_chartCopy.XYZHierarchy))
			{
				lblXAxis.Enabled = xAxisMember.Enabled = false;
				lblYAxis.Enabled = yAxisMember.Enabled = false;
				zAxisMember.Enabled = false;
			}
			else
			{
				lblXAxis.Enabled = xAxisMember.Enabled = _chartCopy.IsXYChart;
				lblYAxis.Enabled = yAxisMember.Enabled = true;

				if (_chartCopy.CustomChartType == SmallMultipleChart.CustomChartTypes.None)
				{
					zAxisMember.Enabled = false;
				}
				else
				{
					zAxisMember.Enabled = _chartCopy.HasZValues;
				}
			}
		}

		/// <summary>
		/// The gradient applies only to non-custom chart types with Z values whose series marker is
		/// not variable-size. The Z picker is the reverse and needs a custom type. The chart-type
		/// handler calls this after SetChartTypeFromCombo, so this result replaces the gradient
		/// state that method sets.
		/// </summary>
		private void EnableZSelector()
		{
			gradientPicker.Enabled
				= lblGradient.Enabled
				= _chartCopy.CustomChartType == SmallMultipleChart.CustomChartTypes.None
				&& _chartCopy.HasZValues
				&& !(_chartCopy.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.VariableSize);	// can't use colour if using bubble chart
		}

		/// <summary>
		/// Shared by the X, Y and Z pickers. With no value hierarchy there is nothing to gather, so
		/// the change is ignored.
		/// </summary>
		private void xyzAxisMember_SelectionChanged(object sender, EventArgs e)
		{
			try
			{
				if (UpdatingUI)
				{
					return;
				}

				if (!string.IsNullOrEmpty(_chartCopy.XYZHierarchy))
				{
					GatherXYZMembers();
					this.DoAutoApply();
				}
			}
			catch (System.Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// Rebuilds the value hierarchy's selections from nothing, in Y, X, Z order. Disabled or
		/// empty pickers add nothing, so the list holds zero to three entries.
		/// </summary>
		private void GatherXYZMembers()
		{
			if (!string.IsNullOrEmpty(_chartCopy.XYZHierarchy))
			{
				Dimension dim = _chartCopy.Report.FindDimension(_chartCopy.XYZHierarchy);
				dim.Clear();
				AddSelectionItem(dim, yAxisMember);
				AddSelectionItem(dim, xAxisMember);
				AddSelectionItem(dim, zAxisMember);
			}
		}

		private void AddSelectionItem(Dimension dim, MemberDDLBWithRangePicker axisMember)
		{
			if (axisMember.Enabled)
			{
				MemberSelection sel = axisMember.GetMemberSelection();
				if (sel != null)
				{
					dim.MemberSelections.Add(sel);
				}
			}
		}

		/// <summary>
		/// Moves each hierarchy named by a defined chart axis to the report's Columns axis; an
		/// undefined axis leaves the report as it is.
		/// </summary>
		private void SetupInitialAxisPositions(SmallMultipleChart _chartCopy, SmallMultipleChart.Axis axis)
		{
			if (SmallMultipleChart.AxisDefined(axis))
			{
				foreach (string currUniqueName in axis.Hierarchies)
				{
					_chartCopy.Report.FindDimension(currUniqueName).Move(Axes.Columns);
				}
			}
		}

		/// <summary>
		/// It is possible that the ODC file has dimensions on the various axes. We don't care where they are on the axes. We
		/// need them on the rows so they can be transfered to their relevant axis.
		/// </summary>
		/// <param name="_chartCopy">The chart.</param>
		/// <param name="axis">The axis.</param>
		private static void SetupInitialAxisPositions(SmallMultipleChart _chartCopy, Axes axis)
		{
			// Empties one report axis onto rows. Index 0 is read again on each pass, and the loop
			// relies on Move taking the dimension off this axis.
			TalmeVio.Data.ReportDefinition.Axis rowsAxis = _chartCopy.Report.Axes[axis];

			while (rowsAxis.Dimensions.Count > 0)
			{
				rowsAxis.Dimensions[0].Move(Axes.Rows);
			}
		}

		/// <summary>
		/// Gives the header container its full context and the dimensions now on the Header axis.
		/// SetupHeaderDimCombos later only replaces the list.
		/// </summary>
		private void InitHeaderDimCombos(SmallMultipleChart chart)
		{
			List<Dimension> headerHierarchies = new List<Dimension>();
			headerHierarchies.AddRange(chart.Report.Axes[Axes.Header].Dimensions);
			_HeadersDimensions.SetContext(this._workbookset, this._workbook, chart.Report.Connection, chart.Report, chart, headerHierarchies);
		}

		/// <summary>
		/// Reuses the context set by InitHeaderDimCombos and only swaps in the current Header-axis
		/// dimensions.
		/// </summary>
		private void SetupHeaderDimCombos(SmallMultipleChart chart)
		{
			List<Dimension> headerHierarchies = new List<Dimension>();
			headerHierarchies.AddRange(chart.Report.Axes[Axes.Header].Dimensions);
			_HeadersDimensions.Hierarchies = headerHierarchies;
		}

		/// <summary>
		/// Binds a container to the report and chart and loads the dimensions its chart axis names.
		/// SetupCombos refreshes just the list later.
		/// </summary>
		private void InitDimCombos(DimensionControlFlowContainer _dims, SmallMultipleChart chart, SmallMultipleChart.Axis axis)
		{
			_dims.SetContext(this._workbookset, this._workbook, chart.Report.Connection, chart.Report, chart, GetComboHiers(chart, axis));
		}

		private static void SetupCombos(DimensionControlFlowContainer _dims, SmallMultipleChart chart, SmallMultipleChart.Axis axis)
		{
			_dims.Hierarchies = GetComboHiers(chart, axis);
		}

		/// <summary>
		/// Turns an axis's unique names into report dimensions, keeping their order. An undefined
		/// axis gives null rather than an empty list, and the containers receive that as their
		/// Hierarchies.
		/// </summary>
		private static List<Dimension> GetComboHiers(SmallMultipleChart chart, SmallMultipleChart.Axis axis)
		{
			if (SmallMultipleChart.AxisDefined(axis))
			{
				List<Dimension> ret = new List<Dimension>();
				foreach (string uniqueName in axis.Hierarchies)
				{
					ret.Add(chart.Report.FindDimension(uniqueName));
				}
				return ret;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Sends everything on the given report axis to Header, then brings back only the
		/// hierarchies the chart axis names. TryFindDimension skips names the report does not have.
		/// </summary>
		private void MoveDimensions(TalmeVio.Data.ReportDefinition.Report rep, Axes axis, SmallMultipleChart.Axis smallmultaxis)
		{
			var rrows = rep.Axes[axis];
			while (rrows.Dimensions.Count > 0)
			{
				rrows.Dimensions[0].Move(Axes.Header);
			}

			// A null name list leaves the report axis empty.
			if (smallmultaxis.Hierarchies == null)
			{
				return;
			}
			foreach (string currUniqueName in smallmultaxis.Hierarchies)
			{
				if (rep.TryFindDimension(currUniqueName, out Dimension d))
				{
					d.Move(axis);
				}
			}
		}

		/// <inheritdoc/>
		public override void Clear()
		{
			try
			{
				// Everything below runs with the flag up, so clearing the containers does not
				// trigger a change handler that writes to the chart.
				this.UpdatingUI = true;

				// The pane stays disabled with a null copy until UpdateControls receives a context
				// again.
				this.Enabled = false;
				_workbookset = null;
				_workbook = null;
				_controller = null;
				_chartCopy = null;

				_HeadersDimensions.Clear();
				_PagesDimensions.Clear();
				_SectionsDimensions.Clear();
				_RowsDimensions.Clear();
				_ColumnsDimensions.Clear();
				xAxisMember.Clear();
				yAxisMember.Clear();
				zAxisMember.Clear();
				_hierarchiesTreeView.Clear();

				smallMultipleChartTypePicker1.Connection = null;
			}
			finally
			{
				this.UpdatingUI = false;
			}
		}

		/// <summary>
		/// Errors here are written to the log; the other handlers show them in a message box
		/// instead.
		/// </summary>
		private void _applyButton_Click(object sender, EventArgs e)
		{
			try
			{
				ApplyChanges();
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "_applyButton_Click failed");
			}
		}

		/// <summary>
		/// Set to true only while ApplyChanges writes the chart and fires the update request, and
		/// reset in its finally block.
		/// </summary>
		public bool IgnoreUpdateRequest { get; set; }

		public bool IsHorizontal
		{
			// Any value is accepted and ignored.
			set { }
		}

		private void chkAutoApply_CheckedChanged(object sender, EventArgs e)
		{
			try
			{
				// The Apply button is enabled only while changes are not applied automatically.
				_applyButton.Enabled = !chkAutoApply.Checked;
				// Turning auto-apply on applies any pending edits at once; turning it off only
				// revalidates.
				DoAutoApply();
				// Store in user settings for reuse for successive charts.
				_workbookset.UserSettings.TaskPaneAutoApply = chkAutoApply.Checked;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// The single path every editing handler ends in. It does nothing while controls are being
		/// filled, applies when auto-apply is on, and otherwise only refreshes the error icons.
		/// </summary>
		private void DoAutoApply()
		{
			if (!UpdatingUI)
			{
				if (chkAutoApply.Checked)
				{
					ApplyChanges();
				}
				else
				{
					ValidateChart();
				}
			}
		}

		/// <summary>
		/// Clears all five icons first so old messages disappear. Validate returns flags, several
		/// of which can be set at once, and each flag is mapped to its own control.
		/// </summary>
		private bool ValidateChart()
		{
			errCategories.SetError(_ColumnsDimensions, null);
			errXYZHierarchy.SetError(_xyzHierarchyPanel, null);
			errXMember.SetError(xAxisMember, null);
			errYMember.SetError(yAxisMember, null);
			errZMember.SetError(zAxisMember, null);

			if (_chartCopy == null)
			{
				return false;
			}

			SmallMultipleChart.ValidationResults verr = _chartCopy.Validate();
			if (verr == SmallMultipleChart.ValidationResults.OK)
			{
				return true;
			}
			else
			{
				// Each flag is tested by masking. A result of NoCategoryHierarchy combined with
				// InvalidXYZMembers marks both the categories container and the member pickers
				// that fail IsDDLBOK.
				if ((verr & SmallMultipleChart.ValidationResults.NoCategoryHierarchy) == SmallMultipleChart.ValidationResults.NoCategoryHierarchy)
				{
					errCategories.SetError(_ColumnsDimensions, TextResources.GetString("SmallMultipleChart.ValidationResults.NoCategoryHierarchy"));
				}
				if ((verr & SmallMultipleChart.ValidationResults.NoXYZHierarchy) == SmallMultipleChart.ValidationResults.NoXYZHierarchy)
				{
					errXYZHierarchy.SetError(_xyzHierarchyPanel, TextResources.GetString("SmallMultipleChart.ValidationResults.NoXYZHierarchy"));
				}
				if ((verr & SmallMultipleChart.ValidationResults.InvalidXYZMembers) == SmallMultipleChart.ValidationResults.InvalidXYZMembers)
				{
					if (!IsDDLBOK(xAxisMember))
						errXMember.SetError(xAxisMember, TextResources.GetString("SmallMultipleChart.ValidationResults.InvalidXYZMembers"));
					if (!IsDDLBOK(yAxisMember))
						errYMember.SetError(yAxisMember, TextResources.GetString("SmallMultipleChart.ValidationResults.InvalidXYZMembers"));
					if (!IsDDLBOK(zAxisMember))
						errZMember.SetError(zAxisMember, TextResources.GetString("SmallMultipleChart.ValidationResults.InvalidXYZMembers"));
				}

				return false;
			}
		}

		/// <summary>
		/// Disabled pickers always pass. A range passes only when it expands to exactly one member,
		/// so a range covering three members fails. A single pick passes when it has a unique name.
		/// </summary>
		private bool IsDDLBOK(MemberDDLBWithRangePicker picker)
		{
			if (picker.Enabled)
			{
				if (picker.IsRange)
				{
					RangeSelectionItem rsi = new RangeSelectionItem(picker.Range);
					if (rsi.GetMembers().Count != 1)
						return false;
				}
				else
				{
					if (string.IsNullOrEmpty(picker.UniqueName))
						return false;
				}
			}

			return true;
		}

		private void ApplyChanges()
		{
			// When validation fails nothing is written, and the error icons stay visible.
			if (ValidateChart())
			{
				try
				{
					IgnoreUpdateRequest = true;
					// If the chart invalid (probably because the report it is linked to is invalid)
					// then don't write it into the workbook as it is likely to give problems later.
					if (_workbook.IsValid)
					{
						// Update the report, so the Excel chart shows the new dimensions.
						_controller.UpdateChart(_chartCopy);
						OnUpdateRequested(EventArgs.Empty);

						// Update the selection links
						TalmeVio.Controller.ReportLinkController linkController = new TalmeVio.Controller.ReportLinkController(_workbook);
						linkController.UpdateCustomSelectionLinks(_controller.Chart);
					}
					else
					{
						// An invalid workbook clears the pane instead of receiving the chart.
						Clear();
					}
				}
				finally
				{
					IgnoreUpdateRequest = false;
				}
			}
		}


		/// <summary>
		/// Only a Dimension payload gets the Move effect; other drags keep the default.
		/// </summary>
		private void _hierarchies_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
		{
			if (e.Data.GetDataPresent(typeof(Dimension)))
			{
				e.Effect = System.Windows.Forms.DragDropEffects.Move;
			}
		}

		/// <summary>
		/// Keeps a hierarchy on a single chart axis. The container that received the dimensions is
		/// skipped, each other chart axis drops their names and refreshes its container, and the
		/// header list is reloaded from the report. An empty or null list returns at once.
		/// </summary>
		private void RemoveDimensionFromOtherAxes(object containerBeingChanged, params Dimension[] dims)
		{
			if (dims == null || dims.Length == 0)
				return;

			this.SetupHeaderDimCombos(_chartCopy);

			RemoveDimensionFromOtherAxis(_chartCopy, _chartCopy.CategoryAxis, containerBeingChanged, _ColumnsDimensions, dims);
			RemoveDimensionFromOtherAxis(_chartCopy, _chartCopy.SeriesAxis, containerBeingChanged, _RowsDimensions, dims);
			RemoveDimensionFromOtherAxis(_chartCopy, _chartCopy.ChartAreaColumnAxis, containerBeingChanged, _PagesDimensions, dims);
			RemoveDimensionFromOtherAxis(_chartCopy, _chartCopy.ChartAreaRowAxis, containerBeingChanged, _SectionsDimensions, dims);

			// When the value hierarchy was moved anywhere except the value label, its X report
			// axis is emptied to rows and the value hierarchy is cleared.
			if (containerBeingChanged != xyzHierarchy && dims.Any(d => d.UniqueName == _chartCopy.XYZHierarchy))
			{
				// remove it from the measures
				var measures = _chartCopy.Report.Axes[Axes.X];
				while (measures.Dimensions.Count > 0)
				{
					measures.Dimensions[0].Move(Axes.Rows);
				}
				_chartCopy.XYZHierarchy = null;
				xyzHierarchy.UpdateText();
				XYZHierarchyChanged();
			}
		}

		/// <summary>
		/// The container is refreshed only when RemoveAll actually removed a name; an axis with a
		/// null list is left untouched.
		/// </summary>
		private static void RemoveDimensionFromOtherAxis(SmallMultipleChart chart, SmallMultipleChart.Axis axis, object containerBeingChanged, DimensionControlFlowContainer containerToCheck, Dimension[] dims)
		{
			if (containerToCheck != containerBeingChanged)
			{
				if (axis.Hierarchies != null)
				{
					if (axis.Hierarchies.RemoveAll(un => dims.Any(dim => dim.UniqueName == un)) > 0)
					{
						SetupCombos(containerToCheck, chart, axis);
					}
				}
			}
		}

		/// <summary>
		/// Dropping a dimension on the tree sends it back to rows. The tree is not one of the
		/// checked containers, so the dimension is removed from every chart axis.
		/// </summary>
		private void _hierarchiesTreeView_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			try
			{
				try
				{
					UpdatingUI = true;
					// A null result, from a payload that is not a Dimension, is ignored.
					Dimension dimension = e.Data.GetData(typeof(Dimension)) as Dimension;
					if (dimension != null)
					{
						dimension.Move(Axes.Rows);
						RemoveDimensionFromOtherAxes(_hierarchiesTreeView, dimension);
						HierarchiesMoved(false);
					}
				}
				finally
				{
					UpdatingUI = false;
				}
				// Called after the flag is lowered, because DoAutoApply does nothing while it is
				// up.
				DoAutoApply();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// Changes to member selections do not move any hierarchy, so the only work left is
		/// applying or validating.
		/// </summary>
		private void _AxisDimensions_HierarchySelectionsChanged(object sender, EventArgs e)
		{
			try
			{
				DoAutoApply();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void _AxisDimensions_HierarchyRequired(object sender, DimensionControlFlowContainer.HierarchyRequiredEventArgs e)
		{
			try
			{
				// Gives a container the report's own Dimension object for the unique name it asks
				// for.
				e.HierarchyObject = _chartCopy.Report.FindDimension(e.HierarchyUniqueName);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// In this class only the header container is wired to this event, so GetAxisHolderTarget
		/// returns Header and a null chart axis.
		/// </summary>
		private void _AxisDimensions_HierarchiesChanged(object sender, EventArgs e)
		{
			if (UpdatingUI || _chartCopy == null)
				return;

			try
			{
				try
				{
					UpdatingUI = true;
					// Get the axis holder and tidy up the axes
					GetAxisHolderTarget(sender, out SmallMultipleChart.Axis ax, out Axes moveTo);
					DimensionControlFlowContainer dims = (DimensionControlFlowContainer)sender;
					// The list is copied to an array before the moves, and the array is what
					// RemoveDimensionFromOtherAxes receives.
					Dimension[] hierarchies = dims.Hierarchies == null ? null : dims.Hierarchies.ToArray();
					if (dims.Hierarchies != null)
					{
						foreach (Dimension d in dims.Hierarchies)
						{
							d.Move(moveTo);
						}
					}
					RemoveDimensionFromOtherAxes(dims, hierarchies);

					// put the new values into the view
					if (ax != null)
					{
						if (dims.Hierarchies == null)
						{
							ax.Hierarchies = null;
						}
						else
						{
							IEnumerable<string> s = dims.Hierarchies.Select(dim => dim.UniqueName);
							ax.Hierarchies = s.ToList();
						}
					}

					HierarchiesMoved(false);
				}
				finally
				{
					UpdatingUI = false;
				}
				DoAutoApply();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// Handles a drop on a single-hierarchy container, where NewHierarchy replaces
		/// OldHierarchy. After NewHierarchy is moved in, OldHierarchy takes the place NewHierarchy
		/// left: the value hierarchy, the header list, or the chart axis that held it. The two
		/// therefore change places.
		/// </summary>
		private void _AxisDimensions_HierarchySwapRequired(object sender, DimensionControlFlowContainer.HierarchySwapEventArgs e)
		{
			if (UpdatingUI || _chartCopy == null)
				return;

			try
			{
				try
				{
					UpdatingUI = true;
					// Get the axis holder and tidy up the axes

					GetAxisHolderTarget(sender, out SmallMultipleChart.Axis ax, out Axes moveTo);
					// oldhier records the report axis the incoming hierarchy is on before the
					// move. If that is Columns, foundhier records which chart axis listed it: X
					// for categories, Y for series, Z for chart-area columns and Filters for
					// chart-area rows.
					Axes? oldhier = null, foundhier = null;
					if (e.NewHierarchy != null)
						oldhier = e.NewHierarchy.Dimensions.Axis.ID;

					if (oldhier.HasValue && e.OldHierarchy != null)
					{
						switch (oldhier.Value)
						{
							case Axes.Columns:

								if (CheckForDimension(_chartCopy.CategoryAxis, e.NewHierarchy.UniqueName))
									foundhier = Axes.X;
								else if (CheckForDimension(_chartCopy.SeriesAxis, e.NewHierarchy.UniqueName))
									foundhier = Axes.Y;
								else if (CheckForDimension(_chartCopy.ChartAreaColumnAxis, e.NewHierarchy.UniqueName))
									foundhier = Axes.Z;
								else if (CheckForDimension(_chartCopy.ChartAreaRowAxis, e.NewHierarchy.UniqueName))
									foundhier = Axes.Filters;
								break;
						}
					}

					DimensionControlFlowContainer dims = (DimensionControlFlowContainer)sender;

					// OldHierarchy goes to the source axis first, so both hierarchies are never in
					// the same container.
					if (oldhier.HasValue && e.OldHierarchy != null && e.OldHierarchy.Dimensions.Axis.ID != oldhier.Value)
					{
						e.OldHierarchy.Move(oldhier.Value);
					}

					if (e.NewHierarchy != null)
					{
						if (e.NewHierarchy.Dimensions.Axis.ID != moveTo)
						{
							e.NewHierarchy.Move(moveTo);
						}

						RemoveDimensionFromOtherAxes(dims, e.NewHierarchy);
					}
					// put the new values into the view
					if (ax != null)
					{
						if (e.NewHierarchy == null)
						{
							ax.Hierarchies = null;
						}
						else
						{
							// The chart axis now holds exactly one name, the incoming hierarchy.
							ax.Hierarchies = [e.NewHierarchy.UniqueName];
						}
					}

					if (oldhier.HasValue && e.OldHierarchy != null)
					{
						switch (oldhier.Value)
						{
							case Axes.X:
								_chartCopy.XYZHierarchy = e.OldHierarchy.UniqueName;
								XYZHierarchyChanged();
								break;
							case Axes.Header:
								SetupHeaderDimCombos(_chartCopy);
								break;
							case Axes.Columns:
								// foundhier has a value only if one chart axis listed the incoming
								// name. Otherwise Value throws InvalidOperationException and the
								// outer catch shows it.
								switch (foundhier.Value)
								{
									case Axes.X: MoveDimension(_chartCopy, _chartCopy.CategoryAxis, _ColumnsDimensions, e.OldHierarchy.UniqueName); break;
									case Axes.Y: MoveDimension(_chartCopy, _chartCopy.SeriesAxis, _RowsDimensions, e.OldHierarchy.UniqueName); break;
									case Axes.Z: MoveDimension(_chartCopy, _chartCopy.ChartAreaColumnAxis, _PagesDimensions, e.OldHierarchy.UniqueName); break;
									case Axes.Filters: MoveDimension(_chartCopy, _chartCopy.ChartAreaRowAxis, _SectionsDimensions, e.OldHierarchy.UniqueName); break;
								}
								break;
						}
					}
					HierarchiesMoved(false);
				}
				finally
				{
					UpdatingUI = false;
				}
				DoAutoApply();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// AxisDefined is checked first, so Hierarchies is searched only on a defined axis.
		/// </summary>
		private static bool CheckForDimension(SmallMultipleChart.Axis ax, string dimToFind)
		{
			if (SmallMultipleChart.AxisDefined(ax) && ax.Hierarchies.Contains(dimToFind))
				return true;
			return false;
		}

		/// <summary>
		/// Replaces the axis's names with the single given hierarchy and reloads the container from
		/// the report.
		/// </summary>
		private static void MoveDimension(SmallMultipleChart chart, SmallMultipleChart.Axis ax, DimensionControlFlowContainer dims, string dimReplaceWith)
		{
			List<string> hiers = [dimReplaceWith];
			ax.Hierarchies = hiers;
			SetupCombos(dims, chart, ax);
		}

		/// <summary>
		/// Maps the sending container to its chart axis. Every chart-axis container puts its
		/// dimensions on the report's Columns axis, while the header container uses Header and has
		/// no chart axis. An unknown sender gets Columns and a null axis.
		/// </summary>
		private void GetAxisHolderTarget(object sender, out SmallMultipleChart.Axis ax, out Axes moveTo)
		{
			ax = null;
			moveTo = Axes.Columns;
			if (sender == _HeadersDimensions)
			{
				moveTo = Axes.Header;
				ax = null;
			}
			else if (sender == _ColumnsDimensions)
			{
				ax = _chartCopy.CategoryAxis;
			}
			else if (sender == _RowsDimensions)
			{
				ax = _chartCopy.SeriesAxis;
			}
			else if (sender == _PagesDimensions)
			{
				ax = _chartCopy.ChartAreaColumnAxis;
			}
			else if (sender == _SectionsDimensions)
			{
				ax = _chartCopy.ChartAreaRowAxis;
			}
		}

		/// <summary>
		/// Clears the member selections of the hierarchy currently on the value label before
		/// another one takes its place.
		/// </summary>
		private void xyzHierarchy_BeforeHierarchiesChange(object sender, SingleHierarchyAxisLabel.BeforeChangeEventArgs e)
		{
			try
			{
				// just remove existing hierarchy
				if (xyzHierarchy.Axis.Dimensions.Count > 0)
				{
					xyzHierarchy.Axis.Dimensions[0].Clear();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// A label left empty clears the value hierarchy; otherwise the new hierarchy is first
		/// removed from every chart axis and then becomes the value hierarchy.
		/// </summary>
		private void xyzHierarchy_AfterHierarchiesChange(object sender, SingleHierarchyAxisLabel.AfterChangeEventArgs e)
		{
			try
			{
				try
				{
					UpdatingUI = true;
					// Move the hierarchy
					if (xyzHierarchy.Axis.Dimensions.Count > 0)
					{
						RemoveDimensionFromOtherAxes(xyzHierarchy, xyzHierarchy.Axis.Dimensions[0]);
						_chartCopy.XYZHierarchy = xyzHierarchy.Axis.Dimensions[0].UniqueName;
					}
					else
					{
						_chartCopy.XYZHierarchy = null;
					}
					XYZHierarchyChanged();

					HierarchiesMoved(false);
				}
				finally
				{
					UpdatingUI = false;
				}
				DoAutoApply();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// Outside setup, the legend is shown only when a series axis is defined. Wrapping can be
		/// enabled only with chart-area columns and no chart-area rows: columns alone enable it,
		/// and both together disable it.
		/// </summary>
		private void HierarchiesMoved(bool InSetup)
		{
			if (!InSetup)
				_chartCopy.Template.Legend.Enabled = SmallMultipleChart.AxisDefined(_chartCopy.SeriesAxis);

			chkWrapAreas.Enabled = SmallMultipleChart.AxisDefined(_chartCopy.ChartAreaColumnAxis)
				&& !SmallMultipleChart.AxisDefined(_chartCopy.ChartAreaRowAxis);
		}
		private void SetChartTypeComboFromChart()
		{
			// Shows the copy's custom type together with its series type, marker style and
			// extended marker style.
			smallMultipleChartTypePicker1.SetChartType(_chartCopy.CustomChartType, _chartCopy.Template.ChartArea.AxisY.SeriesTemplate.Type, _chartCopy.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyle, _chartCopy.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx);
		}
		private void SetChartTypeFromCombo()
		{
			// Reads the picked type and writes it into the copy through a temporary controller
			// built around the copy, with the primary axis, point-size map plotting and no
			// business-chart definition as fixed arguments.
			smallMultipleChartTypePicker1.GetChartType(out SmallMultipleChart.CustomChartTypes cct, out SeriesChartType sct, out MarkerStyle mrkr, out MarkerStyleEx mrkrEx);
			TalmeVio.Controller.SmallMultipleChartController smcfr = new TalmeVio.Controller.SmallMultipleChartController(_workbookset.DataEngine, _workbook, _chartCopy);
			smcfr.SetChartType(cct, sct, mrkr, mrkrEx, TalmeVio.Model.Charting.AxisType.Primary, SmallMultipleChart.JavascriptChartOptions.MapPlotTypes.PointSize, TalmeVio.Model.BusinessChart.ChartDefs.None);

			// A non-custom type turns off Z values. A variable-size marker forces Z values on as
			// the point size. Other custom types let the user choose Z values shown as colour.
			if (_chartCopy.CustomChartType == SmallMultipleChart.CustomChartTypes.None)
			{
				chkUseZValue.Checked = false;
				chkUseZValue.Enabled = false;
				gradientPicker.Enabled = false;
			}
			else if (_chartCopy.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.VariableSize)
			{
				chkUseZValue.Checked = true;
				chkUseZValue.Enabled = false;
				gradientPicker.Enabled = false;
				chkUseZValue.Text = TextResources.GetString("size");
			}
			else
			{
				chkUseZValue.Checked = _chartCopy.HasZValues;
				chkUseZValue.Enabled = true;
				gradientPicker.Enabled = true;
				chkUseZValue.Text = TextResources.GetString("colour");
			}
		}

		[ComRegisterFunction()]
		private static void ComRegister(Type t)
		{
			// Runs at COM registration of this pane and passes the type to the shared registration
			// helper.
			Interop.Com.Register(t);
		}

		[ComUnregisterFunction()]
		private static void ComUnregister(Type t)
		{
			Interop.Com.Unregister(t);
		}

		private void smallMultipleChartTypePicker1_AfterSelect(object sender, EventArgs e)
		{
			try
			{
				if (!UpdatingUI)
				{
					// The type is written first, because the enable rules, the gathering of
					// members and the gradient rule that follow all read the new type.
					SetChartTypeFromCombo();

					EnableXYZMemberPickers();
					GatherXYZMembers();
					EnableZSelector();
					DoAutoApply();
				}
			}
			catch (System.Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void btnNonEmptyChartAreaColumns_Click(object sender, EventArgs e)
		{
			try
			{
				if (!UpdatingUI)
				{
					SetAxisNonEmpty(_chartCopy.ChartAreaColumnAxis, btnNonEmptyChartAreaColumns.Checked);
				}
			}
			catch (System.Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void btnNonEmptyChartAreaRows_Click(object sender, EventArgs e)
		{
			try
			{
				if (!UpdatingUI)
				{
					SetAxisNonEmpty(_chartCopy.ChartAreaRowAxis, btnNonEmptyChartAreaRows.Checked);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void btnNonEmptySeries_Click(object sender, EventArgs e)
		{
			try
			{
				if (!UpdatingUI)
				{
					SetAxisNonEmpty(_chartCopy.SeriesAxis, btnNonEmptySeries.Checked);
				}
			}
			catch (System.Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void btnNonEmptyCategories_Click(object sender, EventArgs e)
		{
			try
			{
				if (!UpdatingUI)
				{
					SetAxisNonEmpty(_chartCopy.CategoryAxis, btnNonEmptyCategories.Checked);
				}
			}
			catch (System.Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// Stores the non-empty setting on the chosen chart axis, then applies or validates it.
		/// </summary>
		private void SetAxisNonEmpty(SmallMultipleChart.Axis axis, bool nonempty)
		{
			try
			{
				if (!UpdatingUI)
				{
					axis.NonEmpty = nonempty;
					DoAutoApply();
				}
			}
			catch (System.Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void chkUseZValue_CheckedChanged(object sender, EventArgs e)
		{
			try
			{
				if (!UpdatingUI)
				{
					// HasZValues is set first, because the Z picker and gradient rules read it and
					// gathering must then skip a Z picker that has just been disabled.
					_chartCopy.HasZValues = chkUseZValue.Checked;
					EnableXYZMemberPickers();
					EnableZSelector();
					GatherXYZMembers();
					DoAutoApply();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void gradientPicker_AfterSelect(object sender, EventArgs e)
		{
			try
			{
				if (!UpdatingUI)
				{
					DoAutoApply();
				}
			}
			catch (System.Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void chkWrapAreas_CheckedChanged(object sender, EventArgs e)
		{
			try
			{
				if (!UpdatingUI)
				{
					// Writes the wrap setting into the copy before applying it.
					_chartCopy.WrapChartAreas = chkWrapAreas.Checked;
					DoAutoApply();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void btnProperties_Click(object sender, EventArgs e)
		{
			// Shift key for old form for testing purposes.
			if (ModifierKeys == System.Windows.Forms.Keys.Shift)
			{
				using (Forms.SmallMultiplesPropertiesForm form = new (_workbookset, _workbook, _chartCopy))
				{
					if (form.ShowDialog(this.ParentForm) == System.Windows.Forms.DialogResult.OK) { }
				}
			}

			// Auto-apply runs only when the dialog returns true. A null result counts as false.
			if (FormExtensions.ShowDialog<ISmallMultipleProperties>(f => f.SetContext(_chartCopy)).GetValueOrDefault())
			{
				DoAutoApply();
			}
		}

		/// <summary>
		/// Static so other code can show the data for any chart. It builds the title, number format
		/// and table from the chart and shows them in a viewer, and any error is shown in a message
		/// box.
		/// </summary>
		internal static void ShowData(WorkbookSet wbs, TalmeVio.Model.SmallMultipleChart chart)
		{
			try
			{
				TalmeVio.View.SmallMultipleCharts.DataTableBuilder tableBuilder = new TalmeVio.View.SmallMultipleCharts.DataTableBuilder(wbs.DataEngine, chart);

				string windowTitle = tableBuilder.GetTitle(null);
				string numFormat = tableBuilder.GetNumberFormatString();
				DataTable dt = tableBuilder.BuildTable(null);

				FormExtensions.ShowDialog<IDataTableViewer>(f =>
				{
					f.WindowTitle = windowTitle;
					f.NumericFormatString = numFormat;
					f.DataTable = dt;
				});
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		private void btnViewData_Click(object sender, EventArgs e)
		{
			// Uses the controller's chart, so it shows the last applied state, not edits still
			// pending in the working copy.
			ShowData(_workbookset, _controller.Chart);
		}

		/// <inheritdoc/>
		public void Refresh(TalmeVio.Model.Workbook book)
		{
		}

		/// <inheritdoc/>
		public T FindChildControl<T>(Predicate<T> match) where T : TalmeVio.ViewModel.Interfaces.IDataContainer => default(T);

		/// <inheritdoc/>
		public void ObjectSelected(object selected)
		{
		}

		/// <inheritdoc/>
		public void ObjectUpdated(object changed)
		{
		}

		/// <summary>
		/// Owns the error providers and rounded panels created with it, and Dispose releases them.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			// Only a managed dispose releases the container; finalizer calls skip it.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Controls.TaskPanes.SmallMultiplePane));
			this.lblGradient = new System.Windows.Forms.Label();
			this.lblXAxis = new System.Windows.Forms.Label();
			this.lblYAxis = new System.Windows.Forms.Label();
			this.chkWrapAreas = new System.Windows.Forms.CheckBox();
			this._xyzHierarchyPanel = new Controls.RoundedPanel(this.components);
			this.xyzHierarchy = new SingleHierarchyAxisLabel();
			this.xAxisMember = new MemberDDLBWithRangePicker();
			this.yAxisMember = new MemberDDLBWithRangePicker();
			this.zAxisMember = new MemberDDLBWithRangePicker();
			this._applyButton = new System.Windows.Forms.Button();
			this.chkAutoApply = new System.Windows.Forms.CheckBox();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.btnNonEmptyChartAreaColumns = new System.Windows.Forms.ToolStripButton();
			this.btnNonEmptyChartAreaRows = new System.Windows.Forms.ToolStripButton();
			this.btnNonEmptySeries = new System.Windows.Forms.ToolStripButton();
			this.btnNonEmptyCategories = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.btnProperties = new System.Windows.Forms.ToolStripButton();
			this._hierarchiesTreeView = new TalmeVio.Excel.UserInterface.CubeTreeView();
			this._HeadersDimensions = new Controls.DimensionControlFlowContainer();
			this._SectionsDimensions = new Controls.DimensionControlFlowContainer();
			this._PagesDimensions = new Controls.DimensionControlFlowContainer();
			this._ColumnsDimensions = new Controls.DimensionControlFlowContainer();
			this._RowsDimensions = new Controls.DimensionControlFlowContainer();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.errCategories = new System.Windows.Forms.ErrorProvider(this.components);
			this.errXYZHierarchy = new System.Windows.Forms.ErrorProvider(this.components);
			this.errXMember = new System.Windows.Forms.ErrorProvider(this.components);
			this.errYMember = new System.Windows.Forms.ErrorProvider(this.components);
			this.errZMember = new System.Windows.Forms.ErrorProvider(this.components);
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.pictureBox3 = new System.Windows.Forms.PictureBox();
			this.pictureBox4 = new System.Windows.Forms.PictureBox();
			this.pictureBox5 = new System.Windows.Forms.PictureBox();
			this.splitContainer2 = new System.Windows.Forms.SplitContainer();
			this.label11 = new System.Windows.Forms.Label();
			this.chkUseZValue = new System.Windows.Forms.CheckBox();
			this.label12 = new System.Windows.Forms.Label();
			this.smallMultipleChartTypePicker1 = new TalmeVio.Excel.UserInterface.SmallMultipleChartTypePicker();
			this.gradientPicker = new TalmeVio.Excel.UserInterface.Controls.ColourPicker.GradientPicker();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.roundedPanel7 = new Controls.RoundedPanel(this.components);
			this.roundedPanel4 = new Controls.RoundedPanel(this.components);
			this.roundedPanel3 = new Controls.RoundedPanel(this.components);
			this.roundedPanel5 = new Controls.RoundedPanel(this.components);
			this.roundedPanel2 = new Controls.RoundedPanel(this.components);
			this.roundedPanel1 = new Controls.RoundedPanel(this.components);
			this.roundedPanel6 = new Controls.RoundedPanel(this.components);
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.btnViewData = new System.Windows.Forms.ToolStripButton();
			this._xyzHierarchyPanel.SuspendLayout();
			this.toolStrip1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.errCategories)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.errXYZHierarchy)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.errXMember)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.errYMember)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.errZMember)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
			this.splitContainer2.Panel1.SuspendLayout();
			this.splitContainer2.Panel2.SuspendLayout();
			this.splitContainer2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.roundedPanel7.SuspendLayout();
			this.roundedPanel4.SuspendLayout();
			this.roundedPanel3.SuspendLayout();
			this.roundedPanel5.SuspendLayout();
			this.roundedPanel2.SuspendLayout();
			this.roundedPanel1.SuspendLayout();
			this.roundedPanel6.SuspendLayout();
			this.SuspendLayout();
			//
			// lblGradient
			//
			this.lblGradient.AutoSize = true;
			this.lblGradient.Location = new System.Drawing.Point(3, 90);
			this.lblGradient.Name = "lblGradient";
			this.lblGradient.Size = new System.Drawing.Size(45, 13);
			this.lblGradient.TabIndex = 11;
			this.lblGradient.Text = "gradient";
			//
			// lblXAxis
			//
			this.lblXAxis.AutoSize = true;
			this.lblXAxis.Location = new System.Drawing.Point(3, 61);
			this.lblXAxis.Name = "lblXAxis";
			this.lblXAxis.Size = new System.Drawing.Size(30, 13);
			this.lblXAxis.TabIndex = 9;
			this.lblXAxis.Text = "xaxis";
			//
			// lblYAxis
			//
			this.lblYAxis.AutoSize = true;
			this.lblYAxis.Location = new System.Drawing.Point(3, 65);
			this.lblYAxis.Name = "lblYAxis";
			this.lblYAxis.Size = new System.Drawing.Size(30, 13);
			this.lblYAxis.TabIndex = 8;
			this.lblYAxis.Text = "yaxis";
			//
			// chkWrapAreas
			//
			this.chkWrapAreas.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right))));
			this.chkWrapAreas.AutoSize = true;
			this.chkWrapAreas.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.chkWrapAreas.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.chkWrapAreas.ForeColor = System.Drawing.Color.Black;
			this.chkWrapAreas.Location = new System.Drawing.Point(168, 165);
			this.chkWrapAreas.Name = "chkWrapAreas";
			this.chkWrapAreas.Size = new System.Drawing.Size(74, 17);
			this.chkWrapAreas.TabIndex = 14;
			this.chkWrapAreas.Text = "AutoWrap";
			this.chkWrapAreas.UseVisualStyleBackColor = false;
			this.chkWrapAreas.CheckedChanged += new System.EventHandler(this.chkWrapAreas_CheckedChanged);
			//
			// _xyzHierarchyPanel
			//
			this._xyzHierarchyPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this._xyzHierarchyPanel.BackColor = System.Drawing.Color.White;
			this._xyzHierarchyPanel.BorderColor = System.Drawing.Color.SlateGray;
			this._xyzHierarchyPanel.BorderColorDisabled = System.Drawing.Color.LightGray;
			this._xyzHierarchyPanel.Controls.Add(this.xyzHierarchy);
			this._xyzHierarchyPanel.DrawBorder = true;
			this._xyzHierarchyPanel.Location = new System.Drawing.Point(89, 30);
			this._xyzHierarchyPanel.Name = "_xyzHierarchyPanel";
			this._xyzHierarchyPanel.Padding = new System.Windows.Forms.Padding(3);
			this._xyzHierarchyPanel.Size = new System.Drawing.Size(155, 25);
			this._xyzHierarchyPanel.TabIndex = 13;
			this._xyzHierarchyPanel.Title = "label1";
			this._xyzHierarchyPanel.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(92)))), ((int)(((byte)(156)))), ((int)(((byte)(204)))));
			this._xyzHierarchyPanel.TitleFont = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._xyzHierarchyPanel.TitleForeColor = System.Drawing.Color.White;
			this._xyzHierarchyPanel.TitleIndented = false;
			this._xyzHierarchyPanel.TitleVisible = false;
			//
			// xyzHierarchy
			//
			this.xyzHierarchy.AllowDrop = true;
			this.xyzHierarchy.AllowDropMembers = false;
			this.xyzHierarchy.BackColor = System.Drawing.Color.White;
			this.xyzHierarchy.Dock = System.Windows.Forms.DockStyle.Fill;
			this.xyzHierarchy.ForeColor = System.Drawing.SystemColors.ControlDark;
			this.xyzHierarchy.Location = new System.Drawing.Point(3, 3);
			this.xyzHierarchy.Name = "xyzHierarchy";
			this.xyzHierarchy.Size = new System.Drawing.Size(149, 19);
			this.xyzHierarchy.TabIndex = 12;
			this.xyzHierarchy.Text = "Value Hierarchy";
			this.xyzHierarchy.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.xyzHierarchy.BeforeHierarchiesChange += new System.EventHandler<SingleHierarchyAxisLabel.BeforeChangeEventArgs>(this.xyzHierarchy_BeforeHierarchiesChange);
			this.xyzHierarchy.AfterHierarchiesChange += new System.EventHandler<SingleHierarchyAxisLabel.AfterChangeEventArgs>(this.xyzHierarchy_AfterHierarchiesChange);
			//
			// xAxisMember
			//
			this.xAxisMember.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.xAxisMember.AutoCompleteCustomSource = null;
			this.xAxisMember.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.None;
			this.xAxisMember.Location = new System.Drawing.Point(61, 57);
			this.xAxisMember.MaximumSize = new System.Drawing.Size(30000, 21);
			this.xAxisMember.MinimumSize = new System.Drawing.Size(0, 21);
			this.xAxisMember.Name = "xAxisMember";
			this.xAxisMember.Size = new System.Drawing.Size(172, 21);
			this.xAxisMember.TabIndex = 4;
			this.xAxisMember.SelectionChanged += new System.EventHandler(this.xyzAxisMember_SelectionChanged);
			//
			// yAxisMember
			//
			this.yAxisMember.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.yAxisMember.AutoCompleteCustomSource = null;
			this.yAxisMember.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.None;
			this.yAxisMember.Location = new System.Drawing.Point(89, 61);
			this.yAxisMember.MaximumSize = new System.Drawing.Size(30000, 21);
			this.yAxisMember.MinimumSize = new System.Drawing.Size(0, 21);
			this.yAxisMember.Name = "yAxisMember";
			this.yAxisMember.Size = new System.Drawing.Size(155, 21);
			this.yAxisMember.TabIndex = 5;
			this.yAxisMember.SelectionChanged += new System.EventHandler(this.xyzAxisMember_SelectionChanged);
			//
			// zAxisMember
			//
			this.zAxisMember.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.zAxisMember.AutoCompleteCustomSource = null;
			this.zAxisMember.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.None;
			this.zAxisMember.Location = new System.Drawing.Point(89, 88);
			this.zAxisMember.MaximumSize = new System.Drawing.Size(30000, 21);
			this.zAxisMember.MinimumSize = new System.Drawing.Size(0, 21);
			this.zAxisMember.Name = "zAxisMember";
			this.zAxisMember.Size = new System.Drawing.Size(155, 21);
			this.zAxisMember.TabIndex = 6;
			this.zAxisMember.SelectionChanged += new System.EventHandler(this.xyzAxisMember_SelectionChanged);
			//
			// _applyButton
			//
			this._applyButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this._applyButton.Enabled = false;
			this._applyButton.Location = new System.Drawing.Point(176, 474);
			this._applyButton.Name = "_applyButton";
			this._applyButton.Size = new System.Drawing.Size(320, 23);
			this._applyButton.TabIndex = 11;
			this._applyButton.Text = "Apply";
			this._applyButton.UseVisualStyleBackColor = true;
			this._applyButton.Click += new System.EventHandler(this._applyButton_Click);
			//
			// chkAutoApply
			//
			this.chkAutoApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.chkAutoApply.AutoSize = true;
			this.chkAutoApply.Checked = true;
			this.chkAutoApply.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkAutoApply.Location = new System.Drawing.Point(3, 478);
			this.chkAutoApply.Name = "chkAutoApply";
			this.chkAutoApply.Size = new System.Drawing.Size(153, 17);
			this.chkAutoApply.TabIndex = 15;
			this.chkAutoApply.Text = "Apply changes immediately";
			this.chkAutoApply.UseVisualStyleBackColor = true;
			this.chkAutoApply.CheckedChanged += new System.EventHandler(this.chkAutoApply_CheckedChanged);
			//
			// toolStrip1
			//
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.btnNonEmptyChartAreaColumns,
			this.btnNonEmptyChartAreaRows,
			this.btnNonEmptySeries,
			this.btnNonEmptyCategories,
			this.toolStripSeparator1,
			this.btnProperties,
			this.toolStripSeparator2,
			this.btnViewData});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(500, 25);
			this.toolStrip1.TabIndex = 16;
			this.toolStrip1.Text = "toolStrip1";
			//
			// btnNonEmptyChartAreaColumns
			//
			this.btnNonEmptyChartAreaColumns.CheckOnClick = true;
			this.btnNonEmptyChartAreaColumns.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btnNonEmptyChartAreaColumns.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.removecols;
			this.btnNonEmptyChartAreaColumns.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btnNonEmptyChartAreaColumns.Name = "btnNonEmptyChartAreaColumns";
			this.btnNonEmptyChartAreaColumns.Size = new System.Drawing.Size(23, 22);
			this.btnNonEmptyChartAreaColumns.Text = "repRemoveEmptyColumns";
			this.btnNonEmptyChartAreaColumns.Click += new System.EventHandler(this.btnNonEmptyChartAreaColumns_Click);
			//
			// btnNonEmptyChartAreaRows
			//
			this.btnNonEmptyChartAreaRows.CheckOnClick = true;
			this.btnNonEmptyChartAreaRows.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btnNonEmptyChartAreaRows.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.removerows;
			this.btnNonEmptyChartAreaRows.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btnNonEmptyChartAreaRows.Name = "btnNonEmptyChartAreaRows";
			this.btnNonEmptyChartAreaRows.Size = new System.Drawing.Size(23, 22);
			this.btnNonEmptyChartAreaRows.Text = "repRemoveEmptyRows";
			this.btnNonEmptyChartAreaRows.Click += new System.EventHandler(this.btnNonEmptyChartAreaRows_Click);
			//
			// btnNonEmptySeries
			//
			this.btnNonEmptySeries.CheckOnClick = true;
			this.btnNonEmptySeries.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btnNonEmptySeries.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.window_split_ver;
			this.btnNonEmptySeries.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btnNonEmptySeries.Name = "btnNonEmptySeries";
			this.btnNonEmptySeries.Size = new System.Drawing.Size(23, 22);
			this.btnNonEmptySeries.Text = "repRemoveEmptySeries";
			this.btnNonEmptySeries.Click += new System.EventHandler(this.btnNonEmptySeries_Click);
			//
			// btnNonEmptyCategories
			//
			this.btnNonEmptyCategories.CheckOnClick = true;
			this.btnNonEmptyCategories.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btnNonEmptyCategories.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.window_sidebar;
			this.btnNonEmptyCategories.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btnNonEmptyCategories.Name = "btnNonEmptyCategories";
			this.btnNonEmptyCategories.Size = new System.Drawing.Size(23, 22);
			this.btnNonEmptyCategories.Text = "repRemoveEmptyCategories";
			this.btnNonEmptyCategories.Click += new System.EventHandler(this.btnNonEmptyCategories_Click);
			//
			// toolStripSeparator1
			//
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			//
			// btnProperties
			//
			this.btnProperties.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btnProperties.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.table;
			this.btnProperties.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btnProperties.Name = "btnProperties";
			this.btnProperties.Size = new System.Drawing.Size(23, 22);
			this.btnProperties.Text = "Properties";
			this.btnProperties.Click += new System.EventHandler(this.btnProperties_Click);
			//
			// _hierarchiesTreeView
			//
			this._hierarchiesTreeView.AllowDrag = true;
			this._hierarchiesTreeView.AllowDrop = true;
			this._hierarchiesTreeView.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(250)))), ((int)(((byte)(250)))));
			this._hierarchiesTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
			this._hierarchiesTreeView.HierarchiesShowMembers = false;
			this._hierarchiesTreeView.Location = new System.Drawing.Point(3, 23);
			this._hierarchiesTreeView.MultiSelect = false;
			this._hierarchiesTreeView.Name = "_hierarchiesTreeView";
			this._hierarchiesTreeView.ShowToolTips = true;
			this._hierarchiesTreeView.Size = new System.Drawing.Size(239, 130);
			this._hierarchiesTreeView.StateImageList = null;
			this._hierarchiesTreeView.TabIndex = 14;
			this._hierarchiesTreeView.DragDrop += new System.Windows.Forms.DragEventHandler(this._hierarchiesTreeView_DragDrop);
			this._hierarchiesTreeView.DragOver += new System.Windows.Forms.DragEventHandler(this._hierarchies_DragOver);
			//
			// _HeadersDimensions
			//
			this._HeadersDimensions.AllowDrop = true;
			this._HeadersDimensions.AllowKpiCharts = false;
			this._HeadersDimensions.AllowMicroCharts = false;
			this._HeadersDimensions.AutoScroll = true;
			this._HeadersDimensions.BackColor = System.Drawing.Color.White;
			this._HeadersDimensions.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._HeadersDimensions.Dock = System.Windows.Forms.DockStyle.Fill;
			this._HeadersDimensions.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this._HeadersDimensions.HideSlicerSelection = false;
			this._HeadersDimensions.HideTabs = false;
			this._HeadersDimensions.Location = new System.Drawing.Point(3, 23);
			this._HeadersDimensions.Name = "_HeadersDimensions";
			this._HeadersDimensions.ShowAdvancedTab = true;
			this._HeadersDimensions.ShowDisplayTab = false;
			this._HeadersDimensions.ShowMeasureNumberFormatting = false;
			this._HeadersDimensions.ShowMemberCaptions = true;
			this._HeadersDimensions.Size = new System.Drawing.Size(236, 130);
			this._HeadersDimensions.TabIndex = 17;
			this._HeadersDimensions.WrapContents = false;
			this._HeadersDimensions.HierarchyRequired += new System.EventHandler<Controls.DimensionControlFlowContainer.HierarchyRequiredEventArgs>(this._AxisDimensions_HierarchyRequired);
			this._HeadersDimensions.HierarchiesChanged += new System.EventHandler(this._AxisDimensions_HierarchiesChanged);
			this._HeadersDimensions.HierarchySelectionsChanged += new System.EventHandler(this._AxisDimensions_HierarchySelectionsChanged);
			//
			// _SectionsDimensions
			//
			this._SectionsDimensions.AllowDrop = true;
			this._SectionsDimensions.AllowKpiCharts = false;
			this._SectionsDimensions.AllowMicroCharts = false;
			this._SectionsDimensions.AutoScroll = true;
			this._SectionsDimensions.BackColor = System.Drawing.Color.White;
			this._SectionsDimensions.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._SectionsDimensions.Dock = System.Windows.Forms.DockStyle.Fill;
			this._SectionsDimensions.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this._SectionsDimensions.HideSlicerSelection = false;
			this._SectionsDimensions.HideTabs = false;
			this._SectionsDimensions.Location = new System.Drawing.Point(3, 23);
			this._SectionsDimensions.Name = "_SectionsDimensions";
			this._SectionsDimensions.ShowAdvancedTab = true;
			this._SectionsDimensions.ShowDisplayTab = false;
			this._SectionsDimensions.ShowMeasureNumberFormatting = false;
			this._SectionsDimensions.SingleSelectionOnly = true;
			this._SectionsDimensions.Size = new System.Drawing.Size(235, 39);
			this._SectionsDimensions.TabIndex = 18;
			this._SectionsDimensions.WrapContents = false;
			this._SectionsDimensions.HierarchyRequired += new System.EventHandler<Controls.DimensionControlFlowContainer.HierarchyRequiredEventArgs>(this._AxisDimensions_HierarchyRequired);
			this._SectionsDimensions.HierarchySelectionsChanged += new System.EventHandler(this._AxisDimensions_HierarchySelectionsChanged);
			this._SectionsDimensions.HierarchySwapRequired += new System.EventHandler<Controls.DimensionControlFlowContainer.HierarchySwapEventArgs>(this._AxisDimensions_HierarchySwapRequired);
			//
			// _PagesDimensions
			//
			this._PagesDimensions.AllowDrop = true;
			this._PagesDimensions.AllowKpiCharts = false;
			this._PagesDimensions.AllowMicroCharts = false;
			this._PagesDimensions.AutoScroll = true;
			this._PagesDimensions.BackColor = System.Drawing.Color.White;
			this._PagesDimensions.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._PagesDimensions.Dock = System.Windows.Forms.DockStyle.Fill;
			this._PagesDimensions.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this._PagesDimensions.HideSlicerSelection = false;
			this._PagesDimensions.HideTabs = false;
			this._PagesDimensions.Location = new System.Drawing.Point(3, 23);
			this._PagesDimensions.Name = "_PagesDimensions";
			this._PagesDimensions.ShowAdvancedTab = true;
			this._PagesDimensions.ShowDisplayTab = false;
			this._PagesDimensions.ShowMeasureNumberFormatting = false;
			this._PagesDimensions.SingleSelectionOnly = true;
			this._PagesDimensions.Size = new System.Drawing.Size(236, 39);
			this._PagesDimensions.TabIndex = 19;
			this._PagesDimensions.WrapContents = false;
			this._PagesDimensions.HierarchyRequired += new System.EventHandler<Controls.DimensionControlFlowContainer.HierarchyRequiredEventArgs>(this._AxisDimensions_HierarchyRequired);
			this._PagesDimensions.HierarchySelectionsChanged += new System.EventHandler(this._AxisDimensions_HierarchySelectionsChanged);
			this._PagesDimensions.HierarchySwapRequired += new System.EventHandler<Controls.DimensionControlFlowContainer.HierarchySwapEventArgs>(this._AxisDimensions_HierarchySwapRequired);
			//
			// _ColumnsDimensions
			//
			this._ColumnsDimensions.AllowDrop = true;
			this._ColumnsDimensions.AllowKpiCharts = false;
			this._ColumnsDimensions.AllowMicroCharts = false;
			this._ColumnsDimensions.AutoScroll = true;
			this._ColumnsDimensions.BackColor = System.Drawing.Color.White;
			this._ColumnsDimensions.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._ColumnsDimensions.Dock = System.Windows.Forms.DockStyle.Fill;
			this._ColumnsDimensions.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this._ColumnsDimensions.HideSlicerSelection = false;
			this._ColumnsDimensions.HideTabs = false;
			this._ColumnsDimensions.Location = new System.Drawing.Point(3, 23);
			this._ColumnsDimensions.Name = "_ColumnsDimensions";
			this._ColumnsDimensions.ShowAdvancedTab = true;
			this._ColumnsDimensions.ShowDisplayTab = false;
			this._ColumnsDimensions.ShowMeasureNumberFormatting = false;
			this._ColumnsDimensions.SingleSelectionOnly = true;
			this._ColumnsDimensions.Size = new System.Drawing.Size(236, 39);
			this._ColumnsDimensions.TabIndex = 20;
			this._ColumnsDimensions.WrapContents = false;
			this._ColumnsDimensions.HierarchyRequired += new System.EventHandler<Controls.DimensionControlFlowContainer.HierarchyRequiredEventArgs>(this._AxisDimensions_HierarchyRequired);
			this._ColumnsDimensions.HierarchySelectionsChanged += new System.EventHandler(this._AxisDimensions_HierarchySelectionsChanged);
			this._ColumnsDimensions.HierarchySwapRequired += new System.EventHandler<Controls.DimensionControlFlowContainer.HierarchySwapEventArgs>(this._AxisDimensions_HierarchySwapRequired);
			//
			// _RowsDimensions
			//
			this._RowsDimensions.AllowDrop = true;
			this._RowsDimensions.AllowKpiCharts = false;
			this._RowsDimensions.AllowMicroCharts = false;
			this._RowsDimensions.AutoScroll = true;
			this._RowsDimensions.BackColor = System.Drawing.Color.White;
			this._RowsDimensions.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._RowsDimensions.Dock = System.Windows.Forms.DockStyle.Fill;
			this._RowsDimensions.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this._RowsDimensions.HideSlicerSelection = false;
			this._RowsDimensions.HideTabs = false;
			this._RowsDimensions.Location = new System.Drawing.Point(3, 23);
			this._RowsDimensions.Name = "_RowsDimensions";
			this._RowsDimensions.ShowAdvancedTab = true;
			this._RowsDimensions.ShowDisplayTab = false;
			this._RowsDimensions.ShowMeasureNumberFormatting = false;
			this._RowsDimensions.SingleSelectionOnly = true;
			this._RowsDimensions.Size = new System.Drawing.Size(235, 39);
			this._RowsDimensions.TabIndex = 21;
			this._RowsDimensions.WrapContents = false;
			this._RowsDimensions.HierarchyRequired += new System.EventHandler<Controls.DimensionControlFlowContainer.HierarchyRequiredEventArgs>(this._AxisDimensions_HierarchyRequired);
			this._RowsDimensions.HierarchySelectionsChanged += new System.EventHandler(this._AxisDimensions_HierarchySelectionsChanged);
			this._RowsDimensions.HierarchySwapRequired += new System.EventHandler<Controls.DimensionControlFlowContainer.HierarchySwapEventArgs>(this._AxisDimensions_HierarchySwapRequired);
			//
			// pictureBox1
			//
			this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
			this.pictureBox1.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.Filter;
			this.pictureBox1.Location = new System.Drawing.Point(6, 5);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(15, 12);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBox1.TabIndex = 22;
			this.pictureBox1.TabStop = false;
			//
			// errCategories
			//
			this.errCategories.ContainerControl = this;
			//
			// errXYZHierarchy
			//
			this.errXYZHierarchy.ContainerControl = this;
			//
			// errXMember
			//
			this.errXMember.ContainerControl = this;
			//
			// errYMember
			//
			this.errYMember.ContainerControl = this;
			//
			// errZMember
			//
			this.errZMember.ContainerControl = this;
			//
			// pictureBox2
			//
			this.pictureBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.pictureBox2.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.GridLeftColumn;
			this.pictureBox2.Location = new System.Drawing.Point(6, 164);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(16, 16);
			this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBox2.TabIndex = 23;
			this.pictureBox2.TabStop = false;
			//
			// pictureBox3
			//
			this.pictureBox3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.pictureBox3.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.GridTopRow;
			this.pictureBox3.Location = new System.Drawing.Point(8, 164);
			this.pictureBox3.Name = "pictureBox3";
			this.pictureBox3.Size = new System.Drawing.Size(16, 16);
			this.pictureBox3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBox3.TabIndex = 24;
			this.pictureBox3.TabStop = false;
			//
			// pictureBox4
			//
			this.pictureBox4.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.pictureBox4.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.line_chart;
			this.pictureBox4.Location = new System.Drawing.Point(8, 234);
			this.pictureBox4.Name = "pictureBox4";
			this.pictureBox4.Size = new System.Drawing.Size(16, 16);
			this.pictureBox4.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBox4.TabIndex = 25;
			this.pictureBox4.TabStop = false;
			//
			// pictureBox5
			//
			this.pictureBox5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.pictureBox5.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.column_chart;
			this.pictureBox5.Location = new System.Drawing.Point(9, 233);
			this.pictureBox5.Name = "pictureBox5";
			this.pictureBox5.Size = new System.Drawing.Size(16, 16);
			this.pictureBox5.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBox5.TabIndex = 26;
			this.pictureBox5.TabStop = false;
			//
			// splitContainer2
			//
			this.splitContainer2.BackColor = System.Drawing.Color.White;
			this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer2.Location = new System.Drawing.Point(3, 23);
			this.splitContainer2.Name = "splitContainer2";
			//
			// splitContainer2.Panel1
			//
			this.splitContainer2.Panel1.Controls.Add(this.label11);
			this.splitContainer2.Panel1.Controls.Add(this.lblYAxis);
			this.splitContainer2.Panel1.Controls.Add(this.chkUseZValue);
			this.splitContainer2.Panel1.Controls.Add(this.yAxisMember);
			this.splitContainer2.Panel1.Controls.Add(this.label12);
			this.splitContainer2.Panel1.Controls.Add(this.zAxisMember);
			this.splitContainer2.Panel1.Controls.Add(this._xyzHierarchyPanel);
			this.splitContainer2.Panel1.Controls.Add(this.smallMultipleChartTypePicker1);
			//
			// splitContainer2.Panel2
			//
			this.splitContainer2.Panel2.Controls.Add(this.lblXAxis);
			this.splitContainer2.Panel2.Controls.Add(this.gradientPicker);
			this.splitContainer2.Panel2.Controls.Add(this.lblGradient);
			this.splitContainer2.Panel2.Controls.Add(this.xAxisMember);
			this.splitContainer2.Size = new System.Drawing.Size(487, 116);
			this.splitContainer2.SplitterDistance = 247;
			this.splitContainer2.TabIndex = 19;
			//
			// label11
			//
			this.label11.AutoSize = true;
			this.label11.Location = new System.Drawing.Point(3, 7);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(69, 13);
			this.label11.TabIndex = 15;
			this.label11.Text = "smChartType";
			//
			// chkUseZValue
			//
			this.chkUseZValue.AutoSize = true;
			this.chkUseZValue.Location = new System.Drawing.Point(3, 90);
			this.chkUseZValue.Name = "chkUseZValue";
			this.chkUseZValue.Size = new System.Drawing.Size(55, 17);
			this.chkUseZValue.TabIndex = 17;
			this.chkUseZValue.Text = "colour";
			this.chkUseZValue.UseVisualStyleBackColor = true;
			this.chkUseZValue.CheckedChanged += new System.EventHandler(this.chkUseZValue_CheckedChanged);
			//
			// label12
			//
			this.label12.AutoSize = true;
			this.label12.Location = new System.Drawing.Point(3, 36);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(52, 13);
			this.label12.TabIndex = 16;
			this.label12.Text = "smValues";
			//
			// smallMultipleChartTypePicker1
			//
			this.smallMultipleChartTypePicker1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.smallMultipleChartTypePicker1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.smallMultipleChartTypePicker1.Location = new System.Drawing.Point(89, 3);
			this.smallMultipleChartTypePicker1.MaximumSize = new System.Drawing.Size(30000, 21);
			this.smallMultipleChartTypePicker1.MinimumSize = new System.Drawing.Size(2, 21);
			this.smallMultipleChartTypePicker1.Name = "smallMultipleChartTypePicker1";
			this.smallMultipleChartTypePicker1.Size = new System.Drawing.Size(155, 21);
			this.smallMultipleChartTypePicker1.TabIndex = 14;
			this.smallMultipleChartTypePicker1.AfterSelect += new System.EventHandler(this.smallMultipleChartTypePicker1_AfterSelect);
			//
			// gradientPicker
			//
			this.gradientPicker.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.gradientPicker.Gradient = null;
			this.gradientPicker.Location = new System.Drawing.Point(61, 84);
			this.gradientPicker.Name = "gradientPicker";
			this.gradientPicker.Size = new System.Drawing.Size(172, 25);
			this.gradientPicker.TabIndex = 18;
			this.gradientPicker.AfterSelect += new System.EventHandler(this.gradientPicker_AfterSelect);
			//
			// splitContainer1
			//
			this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.splitContainer1.IsSplitterFixed = true;
			this.splitContainer1.Location = new System.Drawing.Point(0, 28);
			this.splitContainer1.Name = "splitContainer1";
			//
			// splitContainer1.Panel1
			//
			this.splitContainer1.Panel1.Controls.Add(this.roundedPanel7);
			this.splitContainer1.Panel1.Controls.Add(this.pictureBox4);
			this.splitContainer1.Panel1.Controls.Add(this.roundedPanel4);
			this.splitContainer1.Panel1.Controls.Add(this.pictureBox2);
			this.splitContainer1.Panel1.Controls.Add(this.roundedPanel3);
			//
			// splitContainer1.Panel2
			//
			this.splitContainer1.Panel2.Controls.Add(this.pictureBox5);
			this.splitContainer1.Panel2.Controls.Add(this.roundedPanel5);
			this.splitContainer1.Panel2.Controls.Add(this.pictureBox3);
			this.splitContainer1.Panel2.Controls.Add(this.chkWrapAreas);
			this.splitContainer1.Panel2.Controls.Add(this.roundedPanel2);
			this.splitContainer1.Panel2.Controls.Add(this.roundedPanel1);
			this.splitContainer1.Size = new System.Drawing.Size(500, 299);
			this.splitContainer1.SplitterDistance = 247;
			this.splitContainer1.TabIndex = 33;
			//
			// roundedPanel7
			//
			this.roundedPanel7.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.roundedPanel7.BorderColor = System.Drawing.Color.SlateGray;
			this.roundedPanel7.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.roundedPanel7.Controls.Add(this._hierarchiesTreeView);
			this.roundedPanel7.DrawBorder = true;
			this.roundedPanel7.Location = new System.Drawing.Point(0, 3);
			this.roundedPanel7.Name = "roundedPanel7";
			this.roundedPanel7.Padding = new System.Windows.Forms.Padding(3);
			this.roundedPanel7.Size = new System.Drawing.Size(245, 156);
			this.roundedPanel7.TabIndex = 35;
			this.roundedPanel7.Title = "smTaskPaneHint";
			this.roundedPanel7.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.roundedPanel7.TitleFont = new System.Drawing.Font("Calibri", 9F);
			this.roundedPanel7.TitleForeColor = System.Drawing.Color.Black;
			this.roundedPanel7.TitleIndented = false;
			this.roundedPanel7.TitleVisible = true;
			//
			// roundedPanel4
			//
			this.roundedPanel4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.roundedPanel4.BorderColor = System.Drawing.Color.SlateGray;
			this.roundedPanel4.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.roundedPanel4.Controls.Add(this._RowsDimensions);
			this.roundedPanel4.DrawBorder = true;
			this.roundedPanel4.Location = new System.Drawing.Point(3, 231);
			this.roundedPanel4.Name = "roundedPanel4";
			this.roundedPanel4.Padding = new System.Windows.Forms.Padding(3);
			this.roundedPanel4.Size = new System.Drawing.Size(241, 65);
			this.roundedPanel4.TabIndex = 34;
			this.roundedPanel4.Title = "smAxisRows";
			this.roundedPanel4.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.roundedPanel4.TitleFont = new System.Drawing.Font("Calibri", 9F);
			this.roundedPanel4.TitleForeColor = System.Drawing.Color.Black;
			this.roundedPanel4.TitleIndented = true;
			this.roundedPanel4.TitleVisible = true;
			//
			// roundedPanel3
			//
			this.roundedPanel3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.roundedPanel3.BorderColor = System.Drawing.Color.SlateGray;
			this.roundedPanel3.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.roundedPanel3.Controls.Add(this._SectionsDimensions);
			this.roundedPanel3.DrawBorder = true;
			this.roundedPanel3.Location = new System.Drawing.Point(3, 162);
			this.roundedPanel3.Name = "roundedPanel3";
			this.roundedPanel3.Padding = new System.Windows.Forms.Padding(3);
			this.roundedPanel3.Size = new System.Drawing.Size(241, 65);
			this.roundedPanel3.TabIndex = 33;
			this.roundedPanel3.Title = "smAxisSections";
			this.roundedPanel3.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.roundedPanel3.TitleFont = new System.Drawing.Font("Calibri", 9F);
			this.roundedPanel3.TitleForeColor = System.Drawing.Color.Black;
			this.roundedPanel3.TitleIndented = true;
			this.roundedPanel3.TitleVisible = true;
			//
			// roundedPanel5
			//
			this.roundedPanel5.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.roundedPanel5.BorderColor = System.Drawing.Color.SlateGray;
			this.roundedPanel5.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.roundedPanel5.Controls.Add(this._ColumnsDimensions);
			this.roundedPanel5.DrawBorder = true;
			this.roundedPanel5.Location = new System.Drawing.Point(3, 231);
			this.roundedPanel5.Name = "roundedPanel5";
			this.roundedPanel5.Padding = new System.Windows.Forms.Padding(3);
			this.roundedPanel5.Size = new System.Drawing.Size(242, 65);
			this.roundedPanel5.TabIndex = 34;
			this.roundedPanel5.Title = "smAxisColumns";
			this.roundedPanel5.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.roundedPanel5.TitleFont = new System.Drawing.Font("Calibri", 9F);
			this.roundedPanel5.TitleForeColor = System.Drawing.Color.Black;
			this.roundedPanel5.TitleIndented = true;
			this.roundedPanel5.TitleVisible = true;
			//
			// roundedPanel2
			//
			this.roundedPanel2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.roundedPanel2.BorderColor = System.Drawing.Color.SlateGray;
			this.roundedPanel2.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.roundedPanel2.Controls.Add(this._PagesDimensions);
			this.roundedPanel2.DrawBorder = true;
			this.roundedPanel2.Location = new System.Drawing.Point(3, 162);
			this.roundedPanel2.Name = "roundedPanel2";
			this.roundedPanel2.Padding = new System.Windows.Forms.Padding(3);
			this.roundedPanel2.Size = new System.Drawing.Size(242, 65);
			this.roundedPanel2.TabIndex = 32;
			this.roundedPanel2.Title = "smAxisPages";
			this.roundedPanel2.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.roundedPanel2.TitleFont = new System.Drawing.Font("Calibri", 9F);
			this.roundedPanel2.TitleForeColor = System.Drawing.Color.Black;
			this.roundedPanel2.TitleIndented = true;
			this.roundedPanel2.TitleVisible = true;
			//
			// roundedPanel1
			//
			this.roundedPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.roundedPanel1.BorderColor = System.Drawing.Color.SlateGray;
			this.roundedPanel1.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.roundedPanel1.Controls.Add(this.pictureBox1);
			this.roundedPanel1.Controls.Add(this._HeadersDimensions);
			this.roundedPanel1.DrawBorder = true;
			this.roundedPanel1.Location = new System.Drawing.Point(3, 3);
			this.roundedPanel1.Name = "roundedPanel1";
			this.roundedPanel1.Padding = new System.Windows.Forms.Padding(3);
			this.roundedPanel1.Size = new System.Drawing.Size(242, 156);
			this.roundedPanel1.TabIndex = 31;
			this.roundedPanel1.Title = "repHeaders";
			this.roundedPanel1.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.roundedPanel1.TitleFont = new System.Drawing.Font("Calibri", 9F);
			this.roundedPanel1.TitleForeColor = System.Drawing.Color.Black;
			this.roundedPanel1.TitleIndented = true;
			this.roundedPanel1.TitleVisible = true;
			//
			// roundedPanel6
			//
			this.roundedPanel6.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.roundedPanel6.BorderColor = System.Drawing.Color.SlateGray;
			this.roundedPanel6.BorderColorDisabled = System.Drawing.Color.LightGray;
			this.roundedPanel6.Controls.Add(this.splitContainer2);
			this.roundedPanel6.DrawBorder = true;
			this.roundedPanel6.Location = new System.Drawing.Point(3, 330);
			this.roundedPanel6.Name = "roundedPanel6";
			this.roundedPanel6.Padding = new System.Windows.Forms.Padding(3);
			this.roundedPanel6.Size = new System.Drawing.Size(493, 142);
			this.roundedPanel6.TabIndex = 34;
			this.roundedPanel6.Title = "smOptions";
			this.roundedPanel6.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
			this.roundedPanel6.TitleFont = new System.Drawing.Font("Calibri", 9F);
			this.roundedPanel6.TitleForeColor = System.Drawing.Color.Black;
			this.roundedPanel6.TitleIndented = false;
			this.roundedPanel6.TitleVisible = true;
			//
			// toolStripSeparator2
			//
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
			//
			// btnViewData
			//
			this.btnViewData.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btnViewData.Image = ((System.Drawing.Image)(resources.GetObject("btnViewData.Image")));
			this.btnViewData.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btnViewData.Name = "btnViewData";
			this.btnViewData.Size = new System.Drawing.Size(23, 22);
			this.btnViewData.Text = "viewData";
			this.btnViewData.Click += new System.EventHandler(this.btnViewData_Click);
			//
			// SmallMultiplePane
			//
			this.Controls.Add(this.roundedPanel6);
			this.Controls.Add(this.splitContainer1);
			this.Controls.Add(this.toolStrip1);
			this.Controls.Add(this.chkAutoApply);
			this.Controls.Add(this._applyButton);
			this.Name = "SmallMultiplePane";
			this.Size = new System.Drawing.Size(500, 500);
			this._xyzHierarchyPanel.ResumeLayout(false);
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.errCategories)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.errXYZHierarchy)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.errXMember)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.errYMember)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.errZMember)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).EndInit();
			this.splitContainer2.Panel1.ResumeLayout(false);
			this.splitContainer2.Panel1.PerformLayout();
			this.splitContainer2.Panel2.ResumeLayout(false);
			this.splitContainer2.Panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
			this.splitContainer2.ResumeLayout(false);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel1.PerformLayout();
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.Panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.roundedPanel7.ResumeLayout(false);
			this.roundedPanel4.ResumeLayout(false);
			this.roundedPanel3.ResumeLayout(false);
			this.roundedPanel5.ResumeLayout(false);
			this.roundedPanel2.ResumeLayout(false);
			this.roundedPanel1.ResumeLayout(false);
			this.roundedPanel1.PerformLayout();
			this.roundedPanel6.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
