/*
 * Keeps the grid task pane's apply mode and the grid editor it shows. It raises UpdateGrid when
 * edits should be applied: through the ApplyEdits command while apply mode is manual, or at once
 * when immediate apply is switched on.
 */
using System;
using System.Windows.Input;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.ViewModel
{
	public class GridTaskpaneViewModel : ViewModelBase
	{
		public event EventHandler UpdateGrid;

		public GridTaskpaneViewModel(ApplicationContext ctx) : base(ctx)
		{
			// The command is created before ApplyImmediate is set, because the setter can call
			// OnApplyEdits. At that point UpdateGrid has no handlers yet, so nothing is raised
			// during construction.
			ApplyEdits = new RelayCommand(_ => OnApplyEdits(), _ => !ApplyImmediate);
			ApplyImmediate = ctx.Settings.TaskPaneAutoApply;
		}

		void OnApplyEdits()
		{
			UpdateGrid?.Invoke(this, new EventArgs());
		}

		bool _applyImmediate = false;
		public bool ApplyImmediate
		{
			get { return _applyImmediate; }
			set
			{
				if (_applyImmediate != value)
				{
					_applyImmediate = value;
					// The new mode is written back to the shared settings, so later task panes
					// start in the same mode.
					_ctx.Settings.TaskPaneAutoApply = _applyImmediate;

					if (_applyImmediate)
						OnApplyEdits();

					OnPropertyChanged("ApplyImmediate");
				}
			}
		}

		public ICommand ApplyEdits { get; set; }

		GridEditorViewModel _gridEditorViewModel;
		public GridEditorViewModel GridEditorViewModel
		{
			get
			{
				return _gridEditorViewModel;
			}
			set
			{
				if (_gridEditorViewModel != value)
				{
					_gridEditorViewModel = value;
					OnPropertyChanged("GridEditorViewModel");
				}
			}
		}

	}
}
