using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;
using Range = TalmeVio.Excel.Model.Range;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>Edits the tuple sets of a report axis built from member sets (ITupleSetDesigner).</summary>
	public class TupleSetDesigner : VueFormHost<ITupleSetDesigner>
	{
		private readonly Report _report;
		private readonly Axis _axis;

		public TupleSetDesigner(WorkbookSet workbookSet, Report report, Axis axis)
		{
			_report = report;
			_axis = axis;
			Owner = workbookSet.Hwnd;
		}

		/// <summary>
		/// An axis of member sets rather than dimension selections; the tuple arrays read from ranges or held as static
		/// sets have their own editor (TupleArrayViewModel).
		/// </summary>
		public static bool CanEditAxis(Axis axis)
			=> !axis.UsingDimensionSelections && !ViewModel.ReportDefinition.TupleArrayViewModel.CanEditAxis(axis) && !ViewModel.ReportDefinition.TupleArrayViewModel.CanEditAxisStaticSet(axis);

		protected override void Configure(ITupleSetDesigner form) => form.SetupForm(_report, _axis);
	}

	/// <summary>Manages the user's favourite reports (IManageFavourites edits the user settings' favourites).</summary>
	public class ManageFavourites : VueFormHost<IManageFavourites>
	{
		/// <summary>The favourites edited are the user settings' own, which the form reaches itself.</summary>
		public void InitManageFavourites(Dictionary<string, List<PublishedFile>> favourites)
		{
		}

		protected override void Configure(IManageFavourites form)
		{
		}
	}

	/// <summary>The options of a workbook (IWorkbookOptions works on the active workbook).</summary>
	public class WorkbookOptionsForm : VueFormHost<IWorkbookOptions>
	{
		public void Initialise(Workbook workbook, WorkbookSet workbookSet) => Owner = workbookSet.Hwnd;

		protected override void Configure(IWorkbookOptions form)
		{
		}
	}

	/// <summary>
	/// Sets up a breakout of a grid's cell by a hierarchy (IBreakoutForm); the breakout's choices are read back after OK.
	/// </summary>
	public class BreakoutForm : VueFormHost<IBreakoutForm>
	{
		private Workbook _book;
		private Range _destination;
		private Dimension _defaultDimension;
		private Connection _connection;
		private BreakoutViewModel _breakout;

		public void InitBreakout(WorkbookSet workbookSet, Workbook book, Range destination, Dimension defaultDimension, Connection connection, Report report)
		{
			Owner = workbookSet.Hwnd;
			_book = book;
			_destination = destination;
			_defaultDimension = defaultDimension;
			_connection = connection;
		}

		protected override void Configure(IBreakoutForm form) => form.Init(_destination, _connection, _defaultDimension);

		protected override void Accept(IBreakoutForm form) => _breakout = form.ViewModel;

		public bool IsTop => _breakout.Breakout.DoTop;
		public bool ExcludeZeros => _breakout.Breakout.ExcludeZero;
		public bool ExcludeNulls => _breakout.Breakout.ExcludeNull;
		public bool PoolOthers => _breakout.Breakout.ShowOthers;
		public int Count => _breakout.Breakout.Count;
		public string BreakoutDimension => _breakout.Hierarchy;
		public bool TrackActiveCell => _breakout.TrackActiveCell;
		public bool ShowPercentages => _breakout.ShowPercentage;
		public bool ShowBar => _breakout.ShowPercentageBar;
		public MemberSelection BreakoutSelection => _breakout.BreakoutSelection.SelectedItem.Selection;

		public Range BreakoutDestination
		{
			get
			{
				var range = _breakout.Destination.Range;
				return _book.GetRange(range.Worksheet.Name, range.Column, range.Row);
			}
		}
	}
}
