using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Controls.SetFunctions;
using Grid = TalmeVio.Model.Grid;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Ranks the members of a grid's level (or, with no level, the grid as a whole) through the ranking editor; the
	/// ranking passed in is edited in place and read by the caller after OK. ShowMeasure false hides the measure choice
	/// when the clicked column fixes it.
	/// </summary>
	public class RankingForm : SetFunctionFormBase
	{
		private readonly RankingUI _rankingUI;

		public RankingForm(WorkbookSet workbookSet, Grid grid, string levelUniqueName, Ranking ranking) : this(new RankingUI())
		{
			_rankingUI.InitControl(ranking, workbookSet, grid.Report.Connection, grid.Report, null);
		}

		private RankingForm(RankingUI ui) : base("Ranking", ui) { _rankingUI = ui; }

		public bool ShowMeasure
		{
			get => _rankingUI.ShowMeasure;
			set => _rankingUI.ShowMeasure = value;
		}

		protected override bool Accept()
		{
			_rankingUI.AcceptChanges();
			return true;
		}
	}

	/// <summary>
	/// Filters the members of a grid's level (or the grid as a whole) by value through the filter editor; the filter
	/// passed in is edited in place and read by the caller after OK.
	/// </summary>
	public class ValueFilter : SetFunctionFormBase
	{
		private readonly FilterUI _filterUI;

		public ValueFilter(WorkbookSet workbookSet, Grid grid, string levelUniqueName, Filter filter) : this(new FilterUI())
		{
			_filterUI.InitControl(filter, workbookSet, grid.Report.Connection, grid.Report, null);
		}

		private ValueFilter(FilterUI ui) : base("Filter", ui) { _filterUI = ui; }

		public bool ShowMeasure
		{
			get => _filterUI.ShowMeasure;
			set => _filterUI.ShowMeasure = value;
		}

		protected override bool Accept()
		{
			_filterUI.AcceptChanges(out bool showError);
			return !showError;
		}
	}

	/// <summary>
	/// Filters the members of a grid's level by their caption (or a member property): the search text, the property,
	/// the kind of match and the case sensitivity are written into the search passed in.
	/// </summary>
	public class LabelFilter : SetFunctionFormBase
	{
		private readonly Search _search;
		private readonly TextBox _text;
		private readonly TextBox _property;
		private readonly ComboBox _type;
		private readonly CheckBox _caseSensitive;

		public LabelFilter(WorkbookSet workbookSet, Grid grid, string levelUniqueName, Search search)
			: this(search, new TableLayoutPanel { ColumnCount = 2 })
		{
		}

		private LabelFilter(Search search, TableLayoutPanel panel) : base("LabelFilter", panel)
		{
			_search = search;
			_type = AddRow(panel, "SearchStringType", EnumCombo(search.SearchStringType));
			_text = AddRow(panel, "Text", new TextBox { Text = search.Text?.Value });
			_property = AddRow(panel, "Property", new TextBox { Text = search.Property });
			_caseSensitive = AddRow(panel, "CaseSensitive", new CheckBox { Checked = search.CaseSensitivity == CaseSensitivities.Sensitive });
		}

		protected override bool Accept()
		{
			if (_text.Text.Length == 0)
				return false;
			_search.SearchStringType = (SearchStringTypes)_type.SelectedItem;
			_search.Text = new StringVariable(_text.Text);
			_search.Property = _property.Text.Length == 0 ? null : _property.Text;
			_search.CaseSensitivity = _caseSensitive.Checked ? CaseSensitivities.Sensitive : CaseSensitivities.Insensitive;
			return true;
		}
	}
}
