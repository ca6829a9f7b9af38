/*
 * Holds a table's settings as editable properties for a property grid and writes them back on
 * request. The constructor copies each value from the table. ApplyProperties copies them all back,
 * and until then edits touch only this object. Category and display-name keys are resolved through
 * the text resources.
 */
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Forms
{
	class TableBulkProperties : IBulkProperty
	{
		/// <summary>
		/// The table read by the constructor and written by ApplyProperties.
		/// </summary>
		Table _table;
		public TableBulkProperties(Table table)
		{
			_table = table;

			AutoResizeColumns = _table.AutoFitColumns;
			AutoResizeRows = _table.AutoFitRows;
			ShiftColumns = _table.ShiftColumns;
			ShiftRows = _table.ShiftRows;
			FillFormulua = _table.FillFormulaeNextToTable;

			RefreshOnLoad = _table.RefreshOnLoad;
			RefreshOnDrivingCell = _table.RefreshOnDrivingCellChange;
			RefreshOnReportLink = _table.RefreshOnReportLinkChange;

			Title = _table.Title;
			// Inverted from LeaveUserFormatting; ApplyProperties inverts it back.
			ApplyFormatting = !_table.LeaveUserFormatting;
			// True only for FormatFromPrevious, so any other handling value reads as false.
			// Applying false always writes DefaultFormat.
			FillFormatting = _table.InsertedValueHandling == Collections.InsertedValueHandling.FormatFromPrevious;
			// MergeRepeatingRows maps to the table's single MergeCells setting.
			MergeRepeatingRows = _table.MergeCells;
			Transpose = _table.Transpose;
		}

		#region Properties
		#region Refresh

		[CategoryTranslator("Refresh")]
		[DisplayNameTranslator("chkRefreshOnLoad")]
		public bool RefreshOnLoad { get; set; }

		[CategoryTranslator("Refresh")]
		[DisplayNameTranslator("chkRefreshOnDrivingCellChange")]
		public bool RefreshOnDrivingCell { get; set; }

		[CategoryTranslator("Refresh")]
		[DisplayNameTranslator("chkRefreshOnReportLinkChange")]
		public bool RefreshOnReportLink { get; set; }

		#endregion Refresh

		#region General

		/// <summary>
		/// Shares the gridTitle resource key with the grid's Title, so both show the same label.
		/// </summary>
		[CategoryTranslator("General")]
		[DisplayNameTranslator("gridTitle")]
		public string Title { get; set; }

		#endregion General

		#region Formatting

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkApplyFormatting")]
		public bool ApplyFormatting { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkMergeRepeatingRows")]
		public bool MergeRepeatingRows { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkTranspose")]
		public bool Transpose { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkFillFormatting")]
		public bool FillFormatting { get; set; }

		#endregion Formatting


		#region Excel

		/// <summary>
		/// AutoResizeColumns keeps the chkAutoResize label used by the grid; rows get their own
		/// key.
		/// </summary>
		[CategoryTranslator("Excel")]
		[DisplayNameTranslator("chkAutoResize")]
		public bool AutoResizeColumns { get; set; }

		[CategoryTranslator("Excel")]
		[DisplayNameTranslator("chkAutoResizeRows")]
		public bool AutoResizeRows { get; set; }

		[CategoryTranslator("Excel")]
		[DisplayNameTranslator("chkShiftColumns")]
		public ShiftCells ShiftColumns { get; set; }

		[CategoryTranslator("Excel")]
		[DisplayNameTranslator("chkShiftRows")]
		public ShiftCells ShiftRows { get; set; }

		[CategoryTranslator("Excel")]
		[DisplayNameTranslator("chkFillFormulae")]
		public bool FillFormulua { get; set; }

		#endregion
		#endregion

		/// <summary>
		/// Writes every property back to the table with no validation. The FillFormatting tick
		/// chooses between FormatFromPrevious and DefaultFormat.
		/// </summary>
		public void ApplyProperties()
		{
			_table.AutoFitColumns = AutoResizeColumns;
			_table.AutoFitRows = AutoResizeRows;
			_table.ShiftColumns = ShiftColumns;
			_table.ShiftRows = ShiftRows;
			_table.FillFormulaeNextToTable = FillFormulua;

			_table.RefreshOnLoad = RefreshOnLoad;
			_table.RefreshOnDrivingCellChange = RefreshOnDrivingCell;
			_table.RefreshOnReportLinkChange = RefreshOnReportLink;

			_table.Title = Title;
			_table.LeaveUserFormatting = !ApplyFormatting;
			_table.InsertedValueHandling = FillFormatting ? Collections.InsertedValueHandling.FormatFromPrevious : Collections.InsertedValueHandling.DefaultFormat;
			_table.MergeCells = MergeRepeatingRows;
			_table.Transpose = Transpose;
		}
	}
}
