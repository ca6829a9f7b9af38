/*
 * Dialogs that each edit one set function. SetFunctionFormBase docks the editing content above an
 * OK / Cancel row and calls the subclass's Accept on OK. The filter and ranking forms hand the
 * editing to their editor controls. The sort, exists and aggregate forms build two-column
 * label/control rows with AddRow and EnumCombo, and copy the control values into the set function
 * only in Accept, so Cancel leaves it unchanged.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Controls.SetFunctions;
using TalmeVio.Resources;
using TalmeVio.View.DataView;
using Connection = TalmeVio.Data.Connection;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Dialog frame of the set function forms: the editing controls above OK / Cancel. OK writes the edits into the set
	/// function (Accept); returning false from Accept keeps the dialog open.
	/// </summary>
	public abstract class SetFunctionFormBase : BaseForm
	{
		protected SetFunctionFormBase(string title, Control content)
		{
			Text = TextResources.GetString(title);
			ClientSize = new Size(420, 360);
			content.Dock = DockStyle.Fill;
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			// The OK button's DialogResult would close the form after the click. When Accept
			// fails, resetting DialogResult to None cancels that close, so the user can correct
			// the input.
			ok.Click += (s, e) => { if (!Accept()) DialogResult = DialogResult.None; };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(content);
			Controls.Add(buttons);
			UpdateForm(this);
		}

		protected abstract bool Accept();

		/// <summary>A labelled row of the simple option panels.</summary>
		protected static T AddRow<T>(TableLayoutPanel panel, string label, T control) where T : Control
		{
			control.Dock = DockStyle.Fill;
			// Each call fills the row at the current RowCount, with the label in column 0 and the
			// control in column 1. For example, the sort form's three calls fill rows 0, 1 and 2.
			panel.Controls.Add(new Label { Text = TextResources.GetString(label), AutoSize = true, Anchor = AnchorStyles.Left }, 0, panel.RowCount);
			// The post-increment keeps the control on the label's row and moves the next call one
			// row down.
			panel.Controls.Add(control, 1, panel.RowCount++);
			return control;
		}

		/// <summary>
		/// Lists every value of the enum in declaration order as boxed items and selects the given
		/// one. As a DropDownList it accepts only these values, so Accept can cast SelectedItem
		/// straight back to the enum.
		/// </summary>
		protected static ComboBox EnumCombo<TEnum>(TEnum selected)
		{
			var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
			combo.Items.AddRange(System.Enum.GetValues(typeof(TEnum)).Cast<object>().ToArray());
			combo.SelectedItem = selected;
			return combo;
		}
	}

	/// <summary>Edits a Filter through the filter editor.</summary>
	public class SetFunctionFilterForm : SetFunctionFormBase
	{
		private readonly FilterUI _filterUI;

		/// <summary>
		/// Chaining to the private constructor makes sure the editor control exists and is stored
		/// in _filterUI before InitControl loads the filter into it.
		/// </summary>
		public SetFunctionFilterForm(Filter filter, WorkbookSet workbookSet, Connection connection, Report baseReport, Dimension baseDimension, ReportContext reportContext)
			: this(new FilterUI())
		{
			_filterUI.InitControl(filter, workbookSet, connection, baseReport, baseDimension, reportContext);
		}

		/// <summary>
		/// Creating the FilterUI in the constructor chain lets one instance be both the content
		/// passed to the base and the field that Accept uses.
		/// </summary>
		private SetFunctionFilterForm(FilterUI ui) : base("Filter", ui) { _filterUI = ui; }

		protected override bool Accept()
		{
			// When AcceptChanges sets showError, Accept returns false and the dialog stays open.
			_filterUI.AcceptChanges(out bool showError);
			return !showError;
		}
	}

	/// <summary>Edits a Ranking through the ranking editor.</summary>
	public class SetFunctionRankForm : SetFunctionFormBase
	{
		private readonly RankingUI _rankingUI;

		public SetFunctionRankForm(Ranking ranking, WorkbookSet workbookSet, Connection connection, Report baseReport, Dimension baseDimension, ReportContext reportContext)
			: this(new RankingUI())
		{
			_rankingUI.InitControl(ranking, workbookSet, connection, baseReport, baseDimension, reportContext);
		}

		private SetFunctionRankForm(RankingUI ui) : base("Ranking", ui) { _rankingUI = ui; }

		protected override bool Accept()
		{
			// Accept returns true after AcceptChanges, so OK always closes this dialog.
			_rankingUI.AcceptChanges();
			return true;
		}
	}

	/// <summary>Edits a Sorting: what it sorts by, the direction and whether the hierarchy is kept.</summary>
	public class SetFunctionSortForm : SetFunctionFormBase
	{
		private readonly Sorting _sorting;
		private readonly ComboBox _type;
		private readonly ComboBox _direction;
		private readonly CheckBox _preserveHierarchy;

		public SetFunctionSortForm(Sorting sorting, WorkbookSet workbookSet, Connection connection, Report baseReport, Dimension baseDimension, ReportContext reportContext)
			: this(sorting, new TableLayoutPanel { ColumnCount = 2 })
		{
		}

		private SetFunctionSortForm(Sorting sorting, TableLayoutPanel panel) : base("Sorting", panel)
		{
			_sorting = sorting;
			_type = AddRow(panel, "SortingType", EnumCombo(sorting.Type));
			// A Sorting with no Direction shows Ascending. Because Accept writes a direction back,
			// the Sorting has one after OK.
			_direction = AddRow(panel, "SortingDirection", EnumCombo(sorting.Direction?.Value ?? SortingDirection.Ascending));
			_preserveHierarchy = AddRow(panel, "PreserveHierarchy", new CheckBox { Checked = sorting.PreserveHierarchy });
		}

		protected override bool Accept()
		{
			_sorting.Type = (SortingType)_type.SelectedItem;
			// Replaces Direction with a new SortingDirectionVariable that holds the chosen value.
			_sorting.Direction = new SortingDirectionVariable((SortingDirection)_direction.SelectedItem);
			_sorting.PreserveHierarchy = _preserveHierarchy.Checked;
			return true;
		}
	}

	/// <summary>
	/// Confirms a NonEmpty (or, with its measure group, an Exists) set function; their slice is edited in the designer.
	/// </summary>
	public class SetFunctionNonEmptyForm : SetFunctionFormBase
	{
		private readonly Exists _exists;
		private readonly TextBox _measureGroup;

		/// <summary>
		/// The NonEmpty variant shows only a label and leaves _exists null, so its Accept writes
		/// nothing.
		/// </summary>
		public SetFunctionNonEmptyForm(NonEmpty nonEmpty, WorkbookSet workbookSet, Connection connection, Report baseReport, Dimension baseDimension)
			: base("NonEmpty", new Label { Text = TextResources.GetString("NonEmpty") })
		{
		}

		public SetFunctionNonEmptyForm(Exists exists, WorkbookSet workbookSet, Connection connection, Report baseReport, Dimension baseDimension)
			: this(exists, new TableLayoutPanel { ColumnCount = 2 })
		{
		}

		/// <summary>
		/// The Exists variant adds one measure group row, and its text is written back on OK.
		/// </summary>
		private SetFunctionNonEmptyForm(Exists exists, TableLayoutPanel panel) : base("Exists", panel)
		{
			_exists = exists;
			_measureGroup = AddRow(panel, "MeasureGroup", new TextBox { Text = exists.MeasureGroup });
		}

		protected override bool Accept()
		{
			// _exists is null only for the NonEmpty constructor, and that constructor never
			// creates _measureGroup.
			if (_exists != null)
				_exists.MeasureGroup = _measureGroup.Text;
			return true;
		}
	}

	/// <summary>Edits an AggregateSetMember: the aggregation and the caption of the aggregated member.</summary>
	public class SetFunctionAggregateForm : SetFunctionFormBase
	{
		private readonly AggregateSetMember _aggregate;
		private readonly ComboBox _type;
		private readonly TextBox _caption;

		public SetFunctionAggregateForm(AggregateSetMember aggregate) : this(aggregate, new TableLayoutPanel { ColumnCount = 2 })
		{
		}

		private SetFunctionAggregateForm(AggregateSetMember aggregate, TableLayoutPanel panel) : base("Aggregate", panel)
		{
			_aggregate = aggregate;
			_type = AddRow(panel, "AggregateType", EnumCombo(aggregate.Type));
			_caption = AddRow(panel, "Caption", new TextBox { Text = aggregate.Caption });
		}

		protected override bool Accept()
		{
			// The combo holds only AggregateTypes values, so this cast matches what EnumCombo
			// added.
			_aggregate.Type = (AggregateTypes)_type.SelectedItem;
			_aggregate.Caption = _caption.Text;
			return true;
		}
	}
}
