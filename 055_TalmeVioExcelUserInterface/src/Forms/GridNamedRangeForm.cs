/*
 * Edits one grid-linked named range in a modal WinForms dialog: its name, scope, type and the
 * option variables that some types need. The constructor builds the controls and fills the axis
 * and scope lists. SetContext then binds the grid's connection to the hierarchy and slice
 * controls, lists the report's client calculations and calls SetupControls to copy the named range
 * into the controls. Radio-button handlers enable only the inputs that belong to the chosen type.
 * On OK, ValidateNamedRange must pass before ok_Click clears the range's options and writes name,
 * scope, type and new options into the same object; a failed validation keeps the dialog open.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RadioButton = System.Windows.Forms.RadioButton;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Core;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using AnchorStyles = System.Windows.Forms.AnchorStyles;

namespace TalmeVio.Excel.UserInterface.Forms
{
	public class GridNamedRangeForm : BaseForm, IGridNamedRangeEditor, IForm
	{
		/// <summary>
		/// Supplies the DataEngine and UserSettings that SetContext and SetupControls use, so it
		/// must be set before SetContext runs.
		/// </summary>
		private WorkbookSet _wbs;

		private Grid _grid;
		/// <summary>
		/// Edited in place: only ok_Click writes to it, and only after validation succeeds, so
		/// cancelling leaves it as it was.
		/// </summary>
		private LinkedNamedRange<Grid.NamedRangeTypes> _nr;

		private Button ok;
		private Button cancel;
		private RadioButton rdMembersDataAndLabels;
		private RadioButton rdData;
		private RadioButton rdAxisMembers;
		private RadioButton rdHierarchyMembers;
		private RadioButton rdTupleData;
		private ComboBox ddlbAxisMemsAxis;
		private HierarchyTreeViewComboBoxWithMeasureGroup ddlbHierMemsHierarchy;
		private SliceControl sliceTupleData;
		private Label label1;
		private TextBox txtName;
		private RadioButton rdTupleMembersAndData;
		private RadioButton rdTupleMembers;
		private Label label2;
		private ComboBox ddlbScope;
		private Label label3;
		private Label label4;
		private Label label5;
		private ErrorProvider errorProvider1;
		private Panel pnlSlicerOptions;
		private RadioButton rdSliceMember;
		private ComboBox cboSliceCalculation;
		private RadioButton rdSliceCalculation;
		private RadioButton rdMembersAndData;
		private RadioButton rdLastDataCell;

		/// <summary>
		/// Owns errorProvider1, which is created with this container and released in Dispose.
		/// </summary>
		private IContainer components = null;

		protected override string HelpUrl => "https://help.example/use-named-ranges-in-reporting";

		/// <summary>
		/// Initializes a new instance of the <see cref="GridNamedRangeForm"/> class.
		/// </summary>
		/// <param name="wbs">The workbook.</param>
		/// <param name="grid">The grid that this form relates to. If omitted, on the form will not be initialized.
		/// This parameter is deprecated. Please remove the <c>grid</c> and <c>namedRange</c> parameters and use the <see cref="SetContext"/> method instead.</param>
		/// <param name="nr">The named range. If omitted, on the form will not be initialized.
		/// This parameter is deprecated. Please remove the <c>grid</c> and <c>namedRange</c> parameters and use the <see cref="SetContext"/> method instead.</param>
		public GridNamedRangeForm(WorkbookSet wbs, Grid grid = null, LinkedNamedRange<Grid.NamedRangeTypes> nr = null)
		{
			_wbs = wbs;
			// Must run before the error-icon setup below, because the controls are null until it
			// creates them.
			InitializeComponent();

			errorProvider1.SetIconAlignment(txtName, ErrorIconAlignment.MiddleLeft);
			errorProvider1.SetIconAlignment(ddlbScope, ErrorIconAlignment.MiddleLeft);
			errorProvider1.SetIconAlignment(ddlbAxisMemsAxis, ErrorIconAlignment.MiddleLeft);
			errorProvider1.SetIconAlignment(ddlbHierMemsHierarchy, ErrorIconAlignment.MiddleLeft);
			errorProvider1.SetIconAlignment(cboSliceCalculation, ErrorIconAlignment.MiddleLeft);
			errorProvider1.SetIconAlignment(sliceTupleData, ErrorIconAlignment.MiddleLeft);

			UpdateForm(this);

			ddlbAxisMemsAxis.Items.Clear();
			ddlbAxisMemsAxis.Items.Add(DropDownWrapperItemHelper.Create(Axes.Columns, TextResources.GetString("repColumns")));
			ddlbAxisMemsAxis.Items.Add(DropDownWrapperItemHelper.Create(Axes.Rows, TextResources.GetString("repRows")));
			// Rows is only the default; SetupControls replaces it with the stored axis when the
			// range is of the AxisMembers type.
			DropDownWrapperItemHelper.SetSelectedItem(ddlbAxisMemsAxis, Axes.Rows);

			// Filled here, before SetContext, because SetupControls selects the range's scope in
			// this list.
			ddlbScope.Items.Clear();
			ddlbScope.Items.Add(
				DropDownWrapperItemHelper.Create(TalmeVio.Model.Name.Scopes.Workbook, TextResources.GetString("Workbook"))
			);
			ddlbScope.Items.Add(
				DropDownWrapperItemHelper.Create(TalmeVio.Model.Name.Scopes.Worksheet, TextResources.GetString("Worksheet"))
			);

			// Without a grid, SetContext has to be called later; SetupControls and ok_Click read
			// _grid and _nr, which stay null until then.
			if (grid != null)
			{
				SetContext(grid, nr);
			}
		}

		/// <summary>
		/// Setup controls.
		/// </summary>
		private void SetupControls()
		{
			// Called only from SetContext, after every combo list is filled, so each
			// SetSelectedItem call can find its value.
			txtName.Text = _nr.Name;
			DropDownWrapperItemHelper.SetSelectedItem(ddlbScope, _nr.Scope);

			// Setting Checked fires rdType_CheckedChanged for the wired radios, which enables the
			// inputs for this type.
			switch (_nr.Type)
			{
				case Grid.NamedRangeTypes.MembersDataAndLabels:
					rdMembersDataAndLabels.Checked = true;
					break;
				case Grid.NamedRangeTypes.MembersAndData:
					rdMembersAndData.Checked = true;
					break;
				case Grid.NamedRangeTypes.Data:
					rdData.Checked = true;
					break;
				case Grid.NamedRangeTypes.LastDataCell:
					rdLastDataCell.Checked = true;
					break;
				case Grid.NamedRangeTypes.AxisMembers:
					rdAxisMembers.Checked = true;
					// ok_Click stores the axis as an int option named "axis", so it is cast back
					// to Axes here; the option must exist or the lookup fails.
					DropDownWrapperItemHelper.SetSelectedItem(ddlbAxisMemsAxis, (Axes)((IVariable<int>)_nr.Options["axis"]).Value);
					break;
				case Grid.NamedRangeTypes.HierarchyMembers:
					rdHierarchyMembers.Checked = true;
					ddlbHierMemsHierarchy.UniqueName = ((IVariable<string>)_nr.Options["hierarchy"]).Value;
					break;
				case Grid.NamedRangeTypes.Tuple:
				case Grid.NamedRangeTypes.TupleMembers:
				case Grid.NamedRangeTypes.TupleData:
					// All three tuple types share the same option decoding; only the checked radio
					// differs.
					if (_nr.Type == Grid.NamedRangeTypes.Tuple)
					{
						rdTupleMembersAndData.Checked = true;
					}
					else if (_nr.Type == Grid.NamedRangeTypes.TupleMembers)
					{
						rdTupleMembers.Checked = true;
					}
					else if (_nr.Type == Grid.NamedRangeTypes.TupleData)
					{
						rdTupleData.Checked = true;
					}

					// Decide whether it's saving a calculation or a dimensionality.
					if (_nr.Options.Count == 1 && _nr.Options[0].Name == "TalmeVioCalculation")
					{
						// Reached only when the sole option is named TalmeVioCalculation, which is
						// the shape ok_Click writes for a calculation.
						rdSliceCalculation.Checked = true;

						// The stored value is the calculation's unique name; if the lookup yields
						// null, the combo keeps the first calculation that SetContext selected.
						var calc = _grid.Report.ClientCalculatedMembers[((StringVariable) _nr.Options[0]).Value];
						if (calc != null)
						{
							DropDownWrapperItemHelper.SetSelectedItem(cboSliceCalculation, calc);
						}
					}
					else
					{
						// Every other option becomes one dimension, named after the option,
						// holding a single member selection. With no options, the slice stays
						// empty and validation will reject it.
						rdSliceMember.Checked = true;

						// Construct a dimensionality object from the list of variables in the named range.
						var slice = new DimensionCollection("tupledims");

						foreach (var variable in _nr.Options)
						{
							SelectionItem mem = null;

							var value = variable.Name;

							// A MetadataException while resolving the member or the dimension
							// drops only that option; the remaining options still load into the
							// slice.
							try
							{
								// Range variables become range selections; any other option is resolved as a member name.
								if (variable is StringRangeVariable)
								{
									mem = new RangeSelectionItem(((StringRangeVariable)variable).Range);
								}

								else if (variable is StringRangeVariableArray)
								{
									mem = new RangeSelectionItem(((StringRangeVariableArray)variable).Range);
								}
								else
								{
									var fixValue = _wbs.DataEngine.FixMemberName(_grid.Report.Connection, ((IVariable<string>)variable).Value, value);
									mem = _wbs.DataEngine.InitMember(_grid.Report.Connection, fixValue);
								}

								var dim = _wbs.DataEngine.InitDimension(_grid.Report.Connection, variable.Name);
								dim.MemberSelections.Add(new MemberSelection(mem, MemberSelectionType.Member, 0));
								slice.Add(dim);
							}
							catch (MetadataException)
							{
							}
						}

						// Assigned once after the loop, so the control receives the complete
						// dimensionality.
						sliceTupleData.Slice = slice;
					}

					break;
			}
		}

		/// <summary>
		/// Validate that the named range is valid.
		/// </summary>
		/// <returns>True if the named range is valid.</returns>
		private bool ValidateNamedRange()
		{
			// Reset first
			errorProvider1.SetError(txtName, null);
			// Earlier errors are cleared first, so only the failures from this check remain shown.
			errorProvider1.SetError(ddlbScope, null);
			errorProvider1.SetError(ddlbAxisMemsAxis, null);
			errorProvider1.SetError(ddlbHierMemsHierarchy, null);
			errorProvider1.SetError(cboSliceCalculation, null);
			errorProvider1.SetError(sliceTupleData, null);

			// Validate name
			bool nameValid = TalmeVio.Model.Name.Validate(txtName.Text);

			// Selection valid
			bool selectionValid = false;
			// Stays null for the types that need no extra setting; an invalid selection then shows
			// no icon.
			Control errorControl = null;
			// These first five types need no further input, so any of them makes the selection
			// valid.
			if (rdMembersDataAndLabels.Checked)
			{
				selectionValid = true;
			}
			else if (rdMembersAndData.Checked)
			{
				selectionValid = true;
			}
			else if (rdData.Checked)
			{
				selectionValid = true;
			}
			else if (rdLastDataCell.Checked)
			{
				selectionValid = true;
			}
			else if (rdAxisMembers.Checked)
			{
				selectionValid = true;
			}
			else if (rdHierarchyMembers.Checked)
			{
				// A hierarchy range needs a non-empty unique name chosen in the tree combo.
				selectionValid = !string.IsNullOrEmpty(ddlbHierMemsHierarchy.UniqueName);
				errorControl = ddlbHierMemsHierarchy;
			}
			else if (rdTupleMembersAndData.Checked || rdTupleMembers.Checked || rdTupleData.Checked)
			{
				// We allow for two types of named range to be saved for the Slice control, which is a dimensionality or
				// a client-side calculation name.
				if (rdSliceCalculation.Checked)
				{
					// SelectedIndex is -1 only when nothing is selected, for example when the
					// report has no calculations.
					selectionValid = cboSliceCalculation.SelectedIndex != -1;
					errorControl = cboSliceCalculation;
				}
				else
				{
					// A dimensionality needs at least one dimension in the slice.
					selectionValid = sliceTupleData.Slice.Count > 0;
					errorControl = sliceTupleData;
				}
			}

			// Warn if invalid
			if (!nameValid)
			{
				// The name error takes priority: only one error icon is shown at a time, and focus
				// moves to the control that is at fault.
				errorProvider1.SetError(txtName, "Invalid Excel name");
				txtName.Focus();
			}
			else if (!selectionValid && errorControl != null)
			{
				errorProvider1.SetError(errorControl, "Missing setting");
				errorControl.Focus();
			}

			return nameValid && selectionValid;
		}

		/// <summary>
		/// Save the named range.
		/// </summary>
		/// <param name="sender">The event source.</param>
		/// <param name="e">The event arguments.</param>
		private void ok_Click(object sender, EventArgs e)
		{
			// Don't close until valid
			if (!ValidateNamedRange())
			{
				// The OK button's DialogResult is OK, so resetting it to None stops the dialog
				// from closing.
				DialogResult = DialogResult.None;
				return;
			}

			// Set the value to the named range manager
			_nr.Options.Clear();
			// Options were cleared first so options of a previous type don't remain; e.g.
			// switching from AxisMembers to Data leaves no "axis" option.
			_nr.Name = txtName.Text;
			_nr.Scope = DropDownWrapperItemHelper.GetSelectedValue<TalmeVio.Model.Name.Scopes>(ddlbScope);

			if (rdMembersDataAndLabels.Checked)
			{
				_nr.Type = Grid.NamedRangeTypes.MembersDataAndLabels;
			}
			else if (rdMembersAndData.Checked)
			{
				_nr.Type = Grid.NamedRangeTypes.MembersAndData;
			}
			else if (rdData.Checked)
			{
				_nr.Type = Grid.NamedRangeTypes.Data;
			}
			else if (rdLastDataCell.Checked)
			{
				_nr.Type = Grid.NamedRangeTypes.LastDataCell;
			}
			else if (rdAxisMembers.Checked)
			{
				_nr.Type = Grid.NamedRangeTypes.AxisMembers;

				// Stored as an int named "axis", which SetupControls casts back to Axes.
				var axisOption = new IntVariable((int)DropDownWrapperItemHelper.GetSelectedValue<Axes>(ddlbAxisMemsAxis));
				axisOption.Name = "axis";
				_nr.Options.Add(axisOption);
			}
			else if (rdHierarchyMembers.Checked)
			{
				_nr.Type = Grid.NamedRangeTypes.HierarchyMembers;

				// Stored under "hierarchy", the key SetupControls reads back.
				var hierarchyOption = new StringVariable(ddlbHierMemsHierarchy.UniqueName);
				hierarchyOption.Name = "hierarchy";
				_nr.Options.Add(hierarchyOption);
			}
			else if (rdTupleMembersAndData.Checked || rdTupleMembers.Checked || rdTupleData.Checked)
			{
				// Tuple can be a dimensionality or a client-side calculation name.

				// Set the named range type appropriately.
				if (rdTupleMembersAndData.Checked)
				{
					_nr.Type = Grid.NamedRangeTypes.Tuple;
				}
				else if (rdTupleMembers.Checked)
				{
					_nr.Type = Grid.NamedRangeTypes.TupleMembers;
				}
				else if (rdTupleData.Checked)
				{
					_nr.Type = Grid.NamedRangeTypes.TupleData;
				}

				// Save the different data based on whether its a client-side calc or dimensionality.
				if (rdSliceCalculation.Checked)
				{
					// Saved by UniqueName as the only option, since Options was cleared above;
					// SetupControls treats exactly this shape as a calculation.
					IVariable setting = new StringVariable(DropDownWrapperItemHelper.GetSelectedValue<ILinkedCalculation>(cboSliceCalculation).UniqueName);
					setting.Name = "TalmeVioCalculation";
					_nr.Options.Add(setting);
				}
				else
				{
					// Convert dimensionalities into a simple list of variables we can store in the named range.
					foreach (var dimen in sliceTupleData.Slice.Where(d => d.MemberSelections.Count == 1))
					{
						// Only dimensions with exactly one member selection are saved; those with
						// zero or several selections are skipped.
						IVariable optionValue;

						var selItem = dimen.MemberSelections[0].Item;

						// Range selections cannot be saved as simple variables.
						if (selItem is RangeSelectionItem)
						{
							// Range items are saved as StringRangeVariableArray, which
							// SetupControls turns back into a RangeSelectionItem.
							optionValue = new StringRangeVariableArray(((RangeSelectionItem)selItem).Range);
						}
						else
						{
							optionValue = new StringVariable(((OlapObject)selItem).UniqueName);
						}

						// The dimension's unique name becomes the option name; on reload
						// SetupControls passes it to InitDimension.
						optionValue.Name = dimen.UniqueName;
						_nr.Options.Add(optionValue);
					}
				}
			}
		}

		/// <summary>
		/// Enable or disable controls upon the type radio buttons being checked.
		/// </summary>
		/// <param name="sender">The event source.</param>
		/// <param name="e">The event arguments.</param>
		private void rdType_CheckedChanged(object sender, EventArgs e)
		{
			// Recomputes every enable state from the current checks, so it gives the same result
			// whichever radio raised the event.
			ddlbAxisMemsAxis.Enabled = rdAxisMembers.Checked;

			ddlbHierMemsHierarchy.Enabled = rdHierarchyMembers.Checked;

			pnlSlicerOptions.Enabled = rdTupleMembersAndData.Checked || rdTupleMembers.Checked || rdTupleData.Checked;
			// Called directly because changing the panel's Enabled changes which of the slice
			// inputs may be active.
			rdSliceType_CheckedChanged(null, EventArgs.Empty);
		}

		private void rdSliceType_CheckedChanged(object sender, EventArgs e)
		{
			// Both need the panel enabled; e.g. TupleData with the calculation radio enables the
			// combo and disables the slice control.
			sliceTupleData.Enabled = pnlSlicerOptions.Enabled && rdSliceMember.Checked;
			cboSliceCalculation.Enabled = pnlSlicerOptions.Enabled && rdSliceCalculation.Checked;
		}

		/// <summary>
		/// Sets up the drop down box to work in the context of the selected workbook.
		/// </summary>
		/// <param name="grid">The grid that this form relates to.</param>
		/// <param name="namedRange">The named range to edit.</param>
		public void SetContext(Grid grid, LinkedNamedRange<Grid.NamedRangeTypes> namedRange)
		{
			// Can be called after construction; it rebinds the controls to this grid's connection
			// and reloads them from the new range.
			_grid = grid;
			_nr = namedRange;

			ddlbHierMemsHierarchy.SetOlapContext(_wbs.DataEngine, _grid.Report.Connection, _wbs.UserSettings);
			ddlbHierMemsHierarchy.CloseOnFirstClick = true;

			// Setup trees for the slice control and edit-able dimensionality.
			sliceTupleData.InitSlice(_wbs, _grid.Report.Connection);

			// Add the calculation names that we can save in a named range. 
			cboSliceCalculation.Items.Clear();

			// Each item wraps the calculation with its caption; ok_Click reads it back with
			// GetSelectedValue<ILinkedCalculation>.
			foreach (var calc in _grid.Report.ClientCalculatedMembers)
			{
				cboSliceCalculation.Items.Add(DropDownWrapperItemHelper.Create(calc, calc.Caption));
			}

			// Disable if there are no calculations.
			if (cboSliceCalculation.Items.Count == 0)
			{
				// With no calculations the calculation radio is disabled, so only a dimensionality
				// can be saved.
				rdSliceCalculation.Enabled = false;
			}
			else
			{
				// Preselecting the first calculation means the calculation choice validates as
				// soon as it is picked.
				cboSliceCalculation.SelectedIndex = 0;
			}

			// Re-load the settings of the named range.
			SetupControls();
		}

		/// <summary>
		/// Maps the dialog result to a bool: true only for OK, false for Cancel or any other close.
		/// </summary>
		bool? IForm.ShowDialog() => ShowDialog() == DialogResult.OK;

		/// <summary>
		/// Forwards subscriptions to the form's own Closed event.
		/// </summary>
		event EventHandler IForm.Closed
		{
			add { Closed += value; }
			remove { Closed -= value; }
		}

		void IForm.Close() => Close();

		void IForm.Hide() => Hide();

		void IForm.Show() => base.Show();

		protected override void Dispose(bool disposing)
		{
			// Disposes the container, which releases errorProvider1, then lets the base form
			// release the rest.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// rdSliceMember starts checked, and the slice inputs sit inside pnlSlicerOptions, so
		/// disabling the panel disables all of them together.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			this.ok = new Button();
			this.cancel = new Button();
			this.rdMembersDataAndLabels = new RadioButton();
			this.rdData = new RadioButton();
			this.rdAxisMembers = new RadioButton();
			this.rdHierarchyMembers = new RadioButton();
			this.rdTupleData = new RadioButton();
			this.rdTupleMembersAndData = new RadioButton();
			this.rdTupleMembers = new RadioButton();
			this.ddlbAxisMemsAxis = new ComboBox();
			this.ddlbHierMemsHierarchy = new HierarchyTreeViewComboBoxWithMeasureGroup();
			this.sliceTupleData = new SliceControl();
			this.label1 = new Label();
			this.txtName = new TextBox();
			this.label2 = new Label();
			this.ddlbScope = new ComboBox();
			this.label3 = new Label();
			this.label4 = new Label();
			this.label5 = new Label();
			this.errorProvider1 = new ErrorProvider(this.components);
			this.rdSliceMember = new RadioButton();
			this.rdSliceCalculation = new RadioButton();
			this.cboSliceCalculation = new ComboBox();
			this.pnlSlicerOptions = new Panel();
			this.rdMembersAndData = new RadioButton();
			this.rdLastDataCell = new RadioButton();
			((ISupportInitialize)this.errorProvider1).BeginInit();
			this.pnlSlicerOptions.SuspendLayout();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new Point(3, 514);
			// 
			// ok
			// 
			this.ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.ok.DialogResult = DialogResult.OK;
			this.ok.Location = new Point(293, 514);
			this.ok.Name = "ok";
			this.ok.Size = new Size(75, 23);
			this.ok.TabIndex = 100000;
			this.ok.Text = "OK";
			this.ok.UseVisualStyleBackColor = true;
			this.ok.Click += new EventHandler(this.ok_Click);
			// 
			// cancel
			// 
			this.cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.cancel.DialogResult = DialogResult.Cancel;
			this.cancel.Location = new Point(374, 514);
			this.cancel.Name = "cancel";
			this.cancel.Size = new Size(75, 23);
			this.cancel.TabIndex = 100001;
			this.cancel.Text = "Cancel";
			this.cancel.UseVisualStyleBackColor = true;
			// 
			// rdMembersDataAndLabels
			// 
			this.rdMembersDataAndLabels.AutoSize = true;
			this.rdMembersDataAndLabels.Location = new Point(25, 105);
			this.rdMembersDataAndLabels.Name = "rdMembersDataAndLabels";
			this.rdMembersDataAndLabels.Size = new Size(150, 17);
			this.rdMembersDataAndLabels.TabIndex = 100002;
			this.rdMembersDataAndLabels.TabStop = true;
			this.rdMembersDataAndLabels.Text = "rdMembersDataAndLabels";
			this.rdMembersDataAndLabels.UseVisualStyleBackColor = true;
			this.rdMembersDataAndLabels.CheckedChanged += new EventHandler(this.rdType_CheckedChanged);
			// 
			// rdData
			// 
			this.rdData.AutoSize = true;
			this.rdData.Location = new Point(25, 151);
			this.rdData.Name = "rdData";
			this.rdData.Size = new Size(57, 17);
			this.rdData.TabIndex = 100003;
			this.rdData.TabStop = true;
			this.rdData.Text = "rdData";
			this.rdData.UseVisualStyleBackColor = true;
			this.rdData.CheckedChanged += new EventHandler(this.rdType_CheckedChanged);
			// 
			// rdAxisMembers
			// 
			this.rdAxisMembers.AutoSize = true;
			this.rdAxisMembers.Location = new Point(25, 227);
			this.rdAxisMembers.Name = "rdAxisMembers";
			this.rdAxisMembers.Size = new Size(44, 17);
			this.rdAxisMembers.TabIndex = 100004;
			this.rdAxisMembers.TabStop = true;
			this.rdAxisMembers.Text = "Axis";
			this.rdAxisMembers.UseVisualStyleBackColor = true;
			this.rdAxisMembers.CheckedChanged += new EventHandler(this.rdType_CheckedChanged);
			// 
			// rdHierarchyMembers
			// 
			this.rdHierarchyMembers.AutoSize = true;
			this.rdHierarchyMembers.Location = new Point(25, 254);
			this.rdHierarchyMembers.Name = "rdHierarchyMembers";
			this.rdHierarchyMembers.Size = new Size(70, 17);
			this.rdHierarchyMembers.TabIndex = 100005;
			this.rdHierarchyMembers.TabStop = true;
			this.rdHierarchyMembers.Text = "Hierarchy";
			this.rdHierarchyMembers.UseVisualStyleBackColor = true;
			this.rdHierarchyMembers.CheckedChanged += new EventHandler(this.rdType_CheckedChanged);
			// 
			// rdTupleData
			// 
			this.rdTupleData.AutoSize = true;
			this.rdTupleData.Location = new Point(25, 354);
			this.rdTupleData.Name = "rdTupleData";
			this.rdTupleData.Size = new Size(84, 17);
			this.rdTupleData.TabIndex = 100006;
			this.rdTupleData.TabStop = true;
			this.rdTupleData.Text = "rdTupleData";
			this.rdTupleData.UseVisualStyleBackColor = true;
			this.rdTupleData.CheckedChanged += new EventHandler(this.rdType_CheckedChanged);
			// 
			// rdTupleMembersAndData
			// 
			this.rdTupleMembersAndData.AutoSize = true;
			this.rdTupleMembersAndData.Location = new Point(25, 308);
			this.rdTupleMembersAndData.Name = "rdTupleMembersAndData";
			this.rdTupleMembersAndData.Size = new Size(146, 17);
			this.rdTupleMembersAndData.TabIndex = 100008;
			this.rdTupleMembersAndData.TabStop = true;
			this.rdTupleMembersAndData.Text = "rdTupleMembersAndData";
			this.rdTupleMembersAndData.UseVisualStyleBackColor = true;
			this.rdTupleMembersAndData.CheckedChanged += new EventHandler(this.rdType_CheckedChanged);
			// 
			// rdTupleMembers
			// 
			this.rdTupleMembers.AutoSize = true;
			this.rdTupleMembers.Location = new Point(25, 331);
			this.rdTupleMembers.Name = "rdTupleMembers";
			this.rdTupleMembers.Size = new Size(104, 17);
			this.rdTupleMembers.TabIndex = 100007;
			this.rdTupleMembers.TabStop = true;
			this.rdTupleMembers.Text = "rdTupleMembers";
			this.rdTupleMembers.UseVisualStyleBackColor = true;
			this.rdTupleMembers.CheckedChanged += new EventHandler(this.rdType_CheckedChanged);
			// 
			// ddlbAxisMemsAxis
			// 
			this.ddlbAxisMemsAxis.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.ddlbAxisMemsAxis.DropDownStyle = ComboBoxStyle.DropDownList;
			this.ddlbAxisMemsAxis.FormattingEnabled = true;
			this.ddlbAxisMemsAxis.Location = new Point(211, 226);
			this.ddlbAxisMemsAxis.Name = "ddlbAxisMemsAxis";
			this.ddlbAxisMemsAxis.Size = new Size(238, 21);
			this.ddlbAxisMemsAxis.TabIndex = 100008;
			// 
			// ddlbHierMemsHierarchy
			// 
			this.ddlbHierMemsHierarchy.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.ddlbHierMemsHierarchy.AutoCompleteMode = AutoCompleteMode.None;
			this.ddlbHierMemsHierarchy.AutoCompleteSource = AutoCompleteSource.None;
			this.ddlbHierMemsHierarchy.CloseOnFirstClick = false;
			this.ddlbHierMemsHierarchy.DropDownHeight = 160;
			this.ddlbHierMemsHierarchy.FormattingEnabled = true;
			this.ddlbHierMemsHierarchy.IntegralHeight = false;
			this.ddlbHierMemsHierarchy.Location = new Point(211, 253);
			this.ddlbHierMemsHierarchy.Name = "ddlbHierMemsHierarchy";
			this.ddlbHierMemsHierarchy.SelectedItem = null;
			this.ddlbHierMemsHierarchy.Size = new Size(238, 21);
			this.ddlbHierMemsHierarchy.TabIndex = 100009;
			this.ddlbHierMemsHierarchy.UniqueName = "";
			// 
			// sliceTupleData
			// 
			this.sliceTupleData.AllowEditingDimensionality = true;
			this.sliceTupleData.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.sliceTupleData.HideRangeSelector = false;
			this.sliceTupleData.Location = new Point(0, 23);
			this.sliceTupleData.Name = "sliceTupleData";
			this.sliceTupleData.Size = new Size(253, 92);
			this.sliceTupleData.TabIndex = 100010;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new Point(12, 15);
			this.label1.Name = "label1";
			this.label1.Size = new Size(35, 13);
			this.label1.TabIndex = 100011;
			this.label1.Text = "Name";
			// 
			// txtName
			// 
			this.txtName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtName.Location = new Point(114, 12);
			this.txtName.Name = "txtName";
			this.txtName.Size = new Size(335, 20);
			this.txtName.TabIndex = 100012;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new Point(12, 41);
			this.label2.Name = "label2";
			this.label2.Size = new Size(38, 13);
			this.label2.TabIndex = 100013;
			this.label2.Text = "Scope";
			// 
			// ddlbScope
			// 
			this.ddlbScope.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.ddlbScope.DropDownStyle = ComboBoxStyle.DropDownList;
			this.ddlbScope.FormattingEnabled = true;
			this.ddlbScope.Location = new Point(114, 38);
			this.ddlbScope.Name = "ddlbScope";
			this.ddlbScope.Size = new Size(335, 21);
			this.ddlbScope.TabIndex = 100014;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new Point(12, 84);
			this.label3.Name = "label3";
			this.label3.Size = new Size(67, 13);
			this.label3.TabIndex = 100015;
			this.label3.Text = "lblWholeGrid";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new Point(12, 205);
			this.label4.Name = "label4";
			this.label4.Size = new Size(50, 13);
			this.label4.TabIndex = 100016;
			this.label4.Text = "Members";
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new Point(12, 286);
			this.label5.Name = "label5";
			this.label5.Size = new Size(30, 13);
			this.label5.TabIndex = 100017;
			this.label5.Text = "Slice";
			// 
			// errorProvider1
			// 
			this.errorProvider1.ContainerControl = this;
			// 
			// rdSliceMember
			// 
			this.rdSliceMember.AutoSize = true;
			this.rdSliceMember.Checked = true;
			this.rdSliceMember.Location = new Point(0, 0);
			this.rdSliceMember.Name = "rdSliceMember";
			this.rdSliceMember.Size = new Size(95, 17);
			this.rdSliceMember.TabIndex = 100018;
			this.rdSliceMember.TabStop = true;
			this.rdSliceMember.Text = "rdSliceMember";
			this.rdSliceMember.UseVisualStyleBackColor = true;
			this.rdSliceMember.CheckedChanged += new EventHandler(this.rdSliceType_CheckedChanged);
			// 
			// rdSliceCalculation
			// 
			this.rdSliceCalculation.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.rdSliceCalculation.AutoSize = true;
			this.rdSliceCalculation.Location = new Point(0, 121);
			this.rdSliceCalculation.Name = "rdSliceCalculation";
			this.rdSliceCalculation.Size = new Size(109, 17);
			this.rdSliceCalculation.TabIndex = 100019;
			this.rdSliceCalculation.Text = "rdSliceCalculation";
			this.rdSliceCalculation.UseVisualStyleBackColor = true;
			this.rdSliceCalculation.CheckedChanged += new EventHandler(this.rdSliceType_CheckedChanged);
			// 
			// cboSliceCalculation
			// 
			this.cboSliceCalculation.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.cboSliceCalculation.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cboSliceCalculation.FormattingEnabled = true;
			this.cboSliceCalculation.Location = new Point(0, 144);
			this.cboSliceCalculation.Name = "cboSliceCalculation";
			this.cboSliceCalculation.Size = new Size(253, 21);
			this.cboSliceCalculation.TabIndex = 100020;
			// 
			// pnlSlicerOptions
			// 
			this.pnlSlicerOptions.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.pnlSlicerOptions.Controls.Add(this.rdSliceMember);
			this.pnlSlicerOptions.Controls.Add(this.cboSliceCalculation);
			this.pnlSlicerOptions.Controls.Add(this.sliceTupleData);
			this.pnlSlicerOptions.Controls.Add(this.rdSliceCalculation);
			this.pnlSlicerOptions.Location = new Point(196, 308);
			this.pnlSlicerOptions.Name = "pnlSlicerOptions";
			this.pnlSlicerOptions.Size = new Size(253, 200);
			this.pnlSlicerOptions.TabIndex = 100021;
			// 
			// rdMembersAndData
			// 
			this.rdMembersAndData.AutoSize = true;
			this.rdMembersAndData.Location = new Point(25, 128);
			this.rdMembersAndData.Name = "rdMembersAndData";
			this.rdMembersAndData.Size = new Size(119, 17);
			this.rdMembersAndData.TabIndex = 100022;
			this.rdMembersAndData.TabStop = true;
			this.rdMembersAndData.Text = "rdMembersAndData";
			this.rdMembersAndData.UseVisualStyleBackColor = true;
			// 
			// rdLastDataCell
			// 
			this.rdLastDataCell.AutoSize = true;
			this.rdLastDataCell.Location = new Point(24, 174);
			this.rdLastDataCell.Name = "rdLastDataCell";
			this.rdLastDataCell.Size = new Size(94, 17);
			this.rdLastDataCell.TabIndex = 100023;
			this.rdLastDataCell.TabStop = true;
			this.rdLastDataCell.Text = "rdLastDataCell";
			this.rdLastDataCell.UseVisualStyleBackColor = true;
			// 
			// GridNamedRangeForm
			// 
			this.AcceptButton = this.ok;
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this.cancel;
			this.ClientSize = new Size(461, 549);
			this.Controls.Add(this.rdLastDataCell);
			this.Controls.Add(this.rdMembersAndData);
			this.Controls.Add(this.pnlSlicerOptions);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.rdTupleMembersAndData);
			this.Controls.Add(this.ddlbScope);
			this.Controls.Add(this.rdTupleMembers);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.rdMembersDataAndLabels);
			this.Controls.Add(this.rdTupleData);
			this.Controls.Add(this.txtName);
			this.Controls.Add(this.rdData);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.rdHierarchyMembers);
			this.Controls.Add(this.rdAxisMembers);
			this.Controls.Add(this.ddlbHierMemsHierarchy);
			this.Controls.Add(this.ddlbAxisMemsAxis);
			this.Controls.Add(this.cancel);
			this.Controls.Add(this.ok);
			this.Name = "GridNamedRangeForm";
			this.Text = "Named Range";
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.Controls.SetChildIndex(this.ok, 0);
			this.Controls.SetChildIndex(this.cancel, 0);
			this.Controls.SetChildIndex(this.ddlbAxisMemsAxis, 0);
			this.Controls.SetChildIndex(this.ddlbHierMemsHierarchy, 0);
			this.Controls.SetChildIndex(this.rdAxisMembers, 0);
			this.Controls.SetChildIndex(this.rdHierarchyMembers, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.rdData, 0);
			this.Controls.SetChildIndex(this.txtName, 0);
			this.Controls.SetChildIndex(this.rdTupleData, 0);
			this.Controls.SetChildIndex(this.rdMembersDataAndLabels, 0);
			this.Controls.SetChildIndex(this.label2, 0);
			this.Controls.SetChildIndex(this.rdTupleMembers, 0);
			this.Controls.SetChildIndex(this.ddlbScope, 0);
			this.Controls.SetChildIndex(this.rdTupleMembersAndData, 0);
			this.Controls.SetChildIndex(this.label3, 0);
			this.Controls.SetChildIndex(this.label4, 0);
			this.Controls.SetChildIndex(this.label5, 0);
			this.Controls.SetChildIndex(this.pnlSlicerOptions, 0);
			this.Controls.SetChildIndex(this.rdMembersAndData, 0);
			this.Controls.SetChildIndex(this.rdLastDataCell, 0);
			((ISupportInitialize)this.errorProvider1).EndInit();
			this.pnlSlicerOptions.ResumeLayout(false);
			this.pnlSlicerOptions.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
