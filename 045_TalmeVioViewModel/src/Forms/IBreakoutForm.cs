using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Breaks a dimension out into the destination range; result in ViewModel.
	/// </summary>
	public interface IBreakoutForm : TalmeVio.ViewModel.Forms.IForm
	{
		void Init(Range destRange, Connection conn, Dimension defaultDim);

		BreakoutViewModel ViewModel { get; }
	}
}

namespace TalmeVio.ViewModel.ViewModels
{
	/// <summary>
	/// The breakout dialog: the hierarchy to break out, the member whose breakdown is shown, where
	/// the breakout goes and how it is shown. Breakout holds the definition that is set up from it.
	/// </summary>
	public class BreakoutViewModel : ViewModelBase
	{
		private readonly Connection _conn;
		private string _hierarchy;
		private BreakoutDefinition _breakout = new BreakoutDefinition();
		private bool _trackActiveCell;
		private bool _showPercentage;
		private bool _showPercentageBar;

		public BreakoutViewModel(ApplicationContext ctx, Connection conn, Range destRange) : base(ctx)
		{
			_conn = conn;
			Destination = new RangeViewModel(ctx, destRange, true);
			BreakoutSelection = new ReportDefinition.SelectedMemberViewModel();
		}

		public Connection Connection => _conn;

		/// <summary>The cell the breakout is written to.</summary>
		public RangeViewModel Destination { get; }

		/// <summary>The member whose breakdown is shown.</summary>
		public ReportDefinition.SelectedMemberViewModel BreakoutSelection { get; }

		/// <summary>
		/// The unique name of the hierarchy to break out; a new hierarchy starts on its default member.
		/// </summary>
		public string Hierarchy
		{
			get { return _hierarchy; }
			set
			{
				if (_hierarchy != value)
				{
					_hierarchy = value;
					_breakout.HierarchyUniqueName = value;
					SetSelection(new MemberSelection(new DefaultMember(), MemberSelectionType.Member, 0));
					OnPropertyChanged("Hierarchy");
				}
			}
		}

		public BreakoutDefinition Breakout
		{
			get { return _breakout; }
			set
			{
				if (_breakout != value)
				{
					_breakout = value;
					OnPropertyChanged("Breakout");
				}
			}
		}

		public void SetSelection(MemberSelection selection)
		{
			BreakoutSelection.SetContext(_conn, Hierarchy, selection, false, false, false, true);
			OnPropertyChanged("BreakoutSelection");
		}

		public bool TrackActiveCell
		{
			get { return _trackActiveCell; }
			set { if (_trackActiveCell != value) { _trackActiveCell = value; OnPropertyChanged("TrackActiveCell"); } }
		}

		public bool ShowPercentage
		{
			get { return _showPercentage; }
			set { if (_showPercentage != value) { _showPercentage = value; OnPropertyChanged("ShowPercentage"); } }
		}

		public bool ShowPercentageBar
		{
			get { return _showPercentageBar; }
			set { if (_showPercentageBar != value) { _showPercentageBar = value; OnPropertyChanged("ShowPercentageBar"); } }
		}
	}
}
