/*
 * Connects the small multiple task pane to its editor view model. It turns editor property changes
 * and report hierarchy changes into either an UpdateSmallMultiple event (full apply) or a
 * RedrawSmallMultiple event. In immediate mode a change applies at once. Changes made between the
 * editor's Begin and End changing events are held back and applied once when the outermost batch
 * ends. In manual mode only the ApplyEdits command, or a confirmed properties or variables dialog,
 * applies edits.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.ViewModel
{
	public class SmallMultipleTaskpaneViewModel : ViewModelBase
	{
		public event EventHandler ShowDataRequested;


		public SmallMultipleTaskpaneViewModel(ApplicationContext ctx) : base(ctx)
		{
			// The command is created before ApplyImmediate is set, and no UpdateSmallMultiple
			// handler exists yet during construction.
			ApplyEdits = new RelayCommand(_ => OnApplyEdits(), _ => !ApplyImmediate);
			ApplyImmediate = ctx.Settings.TaskPaneAutoApply;
			EditProperties = new RelayCommand(_ => OnEditProperties());
			EditVariables = new RelayCommand(_ => OnEditVariables());
			ShowData = new RelayCommand(_ => OnShowData());
		}

		void OnShowData()
		{
			ShowDataRequested?.Invoke(this, new EventArgs());
		}
		void OnEditProperties()
		{
			// Applies only when the dialog returns true. A false or null result changes nothing
			// here.
			var ok = FormExtensions.ShowDialog<IDynamicChartProperties>(f => f.SetContext(SmallMultipleEditorViewModel.Chart));
            if (ok == true)
                OnApplyEdits();
		}

		void OnEditVariables()
		{
			if (SmallMultipleEditorViewModel.Report.OnEditVariables() == true)
				OnApplyEdits();
		}

		/// <summary>
		/// False while no editor is attached.
		/// </summary>
		public bool UseCachedData => SmallMultipleEditorViewModel?.UseCachedData ?? false;
		public event EventHandler UpdateSmallMultiple;

		void OnApplyEdits()
		{
			UpdateSmallMultiple?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Raised for changes that need only a redraw, not a full apply. It carries the changed
		/// property's name.
		/// </summary>
		public event EventHandler<PropertyChangedEventArgs> RedrawSmallMultiple;

		void OnRedrawEdits(PropertyChangedEventArgs e)
		{
			RedrawSmallMultiple?.Invoke(this, e);
		}

		public ICommand EditProperties { get; set; }
		public ICommand EditVariables { get; set; }
		public ICommand ShowData { get; set; }
		bool _applyImmediate = false;
		public bool ApplyImmediate
		{
			get { return _applyImmediate; }
			set
			{
				if (_applyImmediate != value)
				{
					_applyImmediate = value;
					_ctx.Settings.TaskPaneAutoApply = _applyImmediate;

					if (_applyImmediate)
						OnApplyEdits();

					OnPropertyChanged("ApplyImmediate");
				}
			}
		}
		public ICommand ApplyEdits { get; set; }

		public string ApplyEditsToolTip => null;

		SmallMultipleEditorViewModel _smcEditorViewModel;
		public SmallMultipleEditorViewModel SmallMultipleEditorViewModel
		{
			get { return _smcEditorViewModel; }
			set
			{
				// The old editor's and its report's handlers are detached before the new ones are
				// attached, so a replaced editor no longer triggers applies. An attached editor's
				// Report must be non-null here.
				if (_smcEditorViewModel != value)
				{
					if (_smcEditorViewModel != null)
					{
						_smcEditorViewModel.PropertyChanged -= _smcEditorViewModel_PropertyChanged;
						_smcEditorViewModel.BeginChangingProperties -= _smcEditorViewModel_BeginChangingProperties;
						_smcEditorViewModel.EndChangingProperties -= _smcEditorViewModel_EndChangingProperties;
						_smcEditorViewModel.Report.HierarchySelectionsChanged -= OnHierarchySelectionsChanged;
					}

					_smcEditorViewModel = value;

					if (_smcEditorViewModel != null)
					{
						_smcEditorViewModel.PropertyChanged += _smcEditorViewModel_PropertyChanged;
						_smcEditorViewModel.BeginChangingProperties += _smcEditorViewModel_BeginChangingProperties;
						_smcEditorViewModel.EndChangingProperties += _smcEditorViewModel_EndChangingProperties;
						_smcEditorViewModel.Report.HierarchySelectionsChanged += OnHierarchySelectionsChanged;
					}

					OnPropertyChanged("SmallMultipleEditorViewModel");
				}
			}
		}

		/// <summary>
		/// A depth counter rather than a flag, so nested Begin and End pairs count as one batch.
		/// </summary>
		bool _changingProperties => (_changingPropertiesDepth > 0);
		int _changingPropertiesDepth = 0;

		bool _applyProperties = false;

		private void _smcEditorViewModel_BeginChangingProperties(object sender, EventArgs e)
		{
			// Only the outermost Begin clears the pending flag, so a request made in an outer
			// batch survives inner ones.
			if (!_changingProperties)
				_applyProperties = false;
			_changingPropertiesDepth++;
		}

		private void _smcEditorViewModel_EndChangingProperties(object sender, EventArgs e)
		{
			_changingPropertiesDepth--;
			// Applies at most once per batch. For example, Begin, Begin, two update properties,
			// End, End raises UpdateSmallMultiple once, on the second End.
			if (!_changingProperties)
			{
				if (_applyProperties)
				{
					this.OnApplyEdits();
				}
				_applyProperties = false;
			}
		}

		public event PropertyChangedEventHandler EditorPropertyChanged;
		void OnEditorPropertyChanged(Object sender, PropertyChangedEventArgs e)
		{
			EditorPropertyChanged?.Invoke(sender, e);
		}

		void OnHierarchySelectionsChanged(Object sender, EventArgs e)
		{
			AttemptApply();
		}

		private void _smcEditorViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Update properties win over redraw ones. The editor's event is forwarded in every
			// case, even for properties that trigger neither.
			if (CanUpdate(e.PropertyName))
			{
				AttemptApply();
			}
			else if (CanRedraw(e.PropertyName))
			{
				OnRedrawEdits(e);
			}
			OnEditorPropertyChanged(sender, e);
		}

		private void AttemptApply()
		{
			// In manual mode changes are not applied here; the ApplyEdits command does that.
			if (ApplyImmediate)
			{
				if (_changingProperties)
				{
					_applyProperties = true;
				}
				else
				{
					this.OnApplyEdits();
				}
			}
		}

		/// <summary>
		/// Only these property names cause a full apply. Any other name, including null, returns
		/// false.
		/// </summary>
		private bool CanUpdate(string prop)
		{
			switch (prop)
			{
				case "SelectedChartType":
				case "UseColoursInChart":
				case "AutoWrap":
				case "Tooltips":
				case "NonEmptyCategories":
				case "NonEmptyColumnAreas":
				case "SelectedPeriodLevel":
				case "NonEmptyRowAreas":
				case "NonEmptySeries":
				case "AnimationField":
				case "ClearDrills":
				case "SeriesField":
				case "CategoryField":
				case "ColumnsField":
				case "RowsField":
				case "Footnotes":
				case "SortITableQueryMembers":
				case "SelectedCategoryMembers":
				case "Message":
				case "Title":
					return true;
				default:
					return false;
			}
		}

		private bool CanRedraw(string prop)
		{
			switch (prop)
			{
				// Overlays is the only property that causes a redraw without a full apply.
				case "Overlays":
					return true;
				default:
					return false;
			}
		}
	}
}
