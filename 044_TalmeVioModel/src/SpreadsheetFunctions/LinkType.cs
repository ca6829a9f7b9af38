namespace TalmeVio.Model.SpreadsheetFunctions
{
	/// <summary>
	/// Types of link in cell
	/// </summary>
	public enum LinkType
	{
		/// <summary>
		/// Standard Hyperlink
		/// </summary>
		Hyperlink = 1,
		/// <summary>
		/// Double Click Link
		/// </summary>
		DoubleClick = 2,
		/// <summary>
		/// Writeback Link
		/// </summary>
		DoWritebackLink = 3,
		/// <summary>
		/// Toolbar button Link
		/// </summary>
		ToolbarButton = 4,
		/// <summary>
		/// Drill Down Link
		/// </summary>
		DrillDown = 5,
		/// <summary>
		/// Drill Up Link
		/// </summary>
		DrillUp = 6,
		/// <summary>
		/// External Script Link
		/// </summary>
		ExecuteScript = 7,
		/// <summary>
		/// Link to web report
		/// </summary>
		WebReportLink = -1,
		/// <summary>
		/// Hyperlink with changes and recalculate link
		/// </summary>
		HyperlinkWithChangesAndRecalculate = 8,
		/// <summary>
		/// Toggle boolean of link
		/// </summary>
		ToggleBoolean = 9,
		WriteCommentField,
		WriteMemberField,
		SaveToExcel,
		SubReport,
		WritePropertyField,
		RefreshModel,
		RefreshSession,
		AddCommentRow,
		HyperLink_1,
		HyperLink_3,
		HyperLink_4,
		HyperLink_5,
		HyperLink_6,
		HyperLink_7,
		HyperLink_8,
		HyperLink_9,
		HyperLink_DownloadUrl,
		InvalidAddress,
		SaveAndRestore,
		AddWebDisplayEditValue,
		RepeaterLink,
		PropertyLinks,
		SlicerOption,
		Parameter,
		NotApplicable,
		noLink = 0

	}
}
