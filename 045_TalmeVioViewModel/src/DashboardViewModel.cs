/*
 * Drives a dashboard editor. Setting Dashboard builds synced item, category and target collections
 * over the model and makes the first target active. Most layout properties (Rows, Columns, viewed
 * size, ranges, Description) forward to ActiveTarget and fall back to fixed defaults when it is
 * null. Switching target, resizing the grid, changing the item list or unhiding an item in design
 * mode runs LayoutNewItems. That method puts undefined items in the first free cell and hides
 * those that do not fit. Category or contained-object changes refresh the item caption and rebuild
 * links through a new DashboardController.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Controller;
using TalmeVio.ViewModel.BaseClasses;
using System.Drawing;

namespace TalmeVio.ViewModel
{
	public class DashboardViewModel : ViewModelBase
	{
		public enum DashboardUnits
		{
			Inches,
			CMs
		}

		private SyncedSerialisableObservableCollection<DashboardCategory, DashboardCategoryViewModel> _categories;


		public event EventHandler FixedColumnRowsChanged;
		public void OnFixedColumnRowsChanged()
		{
			FixedColumnRowsChanged?.Invoke(this, new EventArgs());
		}

		private void DoEditCategories()
		{
			FormExtensions.ShowDialog<IDashboardCategoriesEditor>(f => f.SetCategories(Categories));
		}

		public SyncedSerialisableObservableCollection<DashboardCategory, DashboardCategoryViewModel> Categories
		{
			get { return _categories; }
			set
			{
				if (!ReferenceEquals(_categories, value))
				{
					_categories = value;
					OnPropertyChanged(nameof(Categories));

					// Hands the new category collection to every item, so Items has to be built
					// before Categories is assigned, as the Dashboard setter does.
					foreach (DashboardItemViewModel i in Items)
						i.MasterCategories = Categories;
				}
			}
		}

		public System.Drawing.Color BackColour
		{
			get { return Dashboard.BackColour; }
			set
			{
				if (Dashboard.BackColour != value)
				{
					Dashboard.BackColour = value;
					OnPropertyChanged(nameof(BackColour));
				}
			}
		}
		
		private TalmeVio.Model.Dashboard _dashboard;

		public TalmeVio.Model.Dashboard Dashboard
		{
			get { return _dashboard; }
			set
			{
				_dashboard = value;
                // Items is created first so that the Categories setter below can pass the new
                // categories to each item view model.
                Items = new SyncedObservableCollection<DashboardItem, DashboardItemViewModel>(_dashboard.Items,
                                                                                                m => new DashboardItemViewModel(_ctx, m, Categories),
                                                                                                vm => vm.DashboardItem,
                                                                                                null);

                // While the flag is set, _items_ItemPropertyChanged returns at once, so the item
                // changes caused by assigning categories trigger no caption refresh or
                // UpdateLinks. The finally block clears the flag even if construction throws.
                _settingUpCategories = true;
				try
				{
					Categories = new SyncedSerialisableObservableCollection<DashboardCategory, DashboardCategoryViewModel>(_dashboard.Categories,
																							  m => new DashboardCategoryViewModel(_ctx, m),
																							  vm => vm.Category,
																							  null);
				}
				finally
				{
					_settingUpCategories = false;
				}

				// One collection instance is shared with the targets editor, so targets added or
				// removed there show up in Targets here.
				Targets = TargetsEditorViewModel.Targets = new SyncedSerialisableObservableCollection<DashboardTarget, DashboardTargetViewModel>(_dashboard.Targets,
																												m => new DashboardTargetViewModel(_ctx, m),
																												vm => vm.DashboardTarget);
				var target = Targets.FirstOrDefault();

				// With no targets, this leaves ActiveTarget null and the forwarding properties
				// return their defaults.
				ActiveTarget = target;

				// A null property name tells bindings that every property may have changed.
				OnPropertyChanged(null);
			}
		}

		private void UpdateLinks()
		{
			// A new controller is made on each call from the current dashboard and Workbook.
			var controller = new TalmeVio.Controller.DashboardController(_dashboard, Workbook);
			controller.UpdateLinks();
		}

		public SyncedDictionaryCollection<int, int> FixedRows
		{
			get { return ActiveTarget?.FixedRows; }
		}

		public SyncedDictionaryCollection<int, int> FixedColumns
		{
			get
			{return ActiveTarget?.FixedColumns;}
		}

		public ICommand AddFixedColumn { get; private set; }
		public DashboardViewModel(ApplicationContext ctx):base(ctx)
		{
			// ActiveTarget is still null here, so Rows only raises a notification and Columns does
			// nothing; neither value is stored.
			Rows = 10;          // Default.
			Columns = 10;

			EditCategories = new RelayCommand((_) => DoEditCategories());

			EditTargets = new RelayCommand((_) => OnEditTargets());

			AddFixedColumn = new RelayCommand((_) => OnAddFixedColumn());

			TargetsEditorViewModel = new DashboardTargetsEditorViewModel(ctx);

			DeleteActiveTarget = new RelayCommand((_) => DoDeleteActiveTarget());

			AddTarget = new RelayCommand((_) => DoAddTarget());

			ShowAllItems = new RelayCommand((_) => SetAllItemsVisibility(true));

			HideAllItems = new RelayCommand((_) => SetAllItemsVisibility(false));
		}

		private void TargetsEditorViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			OnPropertyChanged(null);   // To refresh the dependent properties
		}

		private void OnAddFixedColumn()
		{
			FixedColumns?.Add(0, 0);
		}

		private void OnEditTargets()
		{
			// The ID is captured before the dialog opens. If the dialog returns false or null, the
			// target is looked up again by that ID; if no target matches, ActiveTarget becomes
			// null.
			int? selected = ActiveTarget?.TargetID;

			if (!FormExtensions.ShowDialog<IDashboardTargetsEditor>(f => f.SetTargets(Targets)).GetValueOrDefault())
			{
				if (selected != null)
					ActiveTarget = Targets.FirstOrDefault(t => t.TargetID == selected.Value);
			}
			else
				OnPropertyChanged(null);   // To refresh the dependent properties

		}

        private DashboardTargetViewModel _activeTarget;
		public DashboardTargetViewModel ActiveTarget
		{
			get { return _activeTarget; }
			set
			{
				if (!ReferenceEquals(_activeTarget, value))
				{
					_activeTarget = value;
					// 0 is written to the model when no target is active.
					Dashboard.ActiveTargetID = value?.TargetID ?? 0;

					foreach (var item in Items)
						item.ActiveTarget = value;


					if (value != null)
					{
						// Runs against the new target's Rows and Columns, so items outside its
						// grid become hidden.
						LayoutNewItems();
						// Removing before adding keeps a single subscription when a target is made
						// active more than once.
						ActiveTarget.PropertyChanged -= TargetsEditorViewModel_PropertyChanged;
						ActiveTarget.PropertyChanged += TargetsEditorViewModel_PropertyChanged;
					}

					TargetsEditorViewModel.Target = value;

					OnPropertyChanged(null);
				}
			}
		}

		private void LayoutNewItems()
		{
			// Scans the grid in row-major order for each undefined item and takes the first cell
			// not covered by a visible, defined item. Example: Columns = 2 and one item at row 0,
			// column 0 with ColumnSpan 2; the next undefined item lands at row 1, column 0 as a
			// 1x1.
			foreach (var item in Items)
			{
				if (item.IsUndefined)
				{
					// Make sure it's not overlapping anything else.
					for (int r = 0; r < Rows && item.IsUndefined; r++)
					{
						for (int c = 0; c < Columns && item.IsUndefined; c++)
						{
							// i.Column + i.ColumnSpan - 1 is the last column the item covers, and
							// likewise for rows.
							var taken = Items.FirstOrDefault(i => !i.IsHidden && !i.IsUndefined &&
																c.Between(i.Column, i.Column + i.ColumnSpan - 1) &&
																r.Between(i.Row, i.Row + i.RowSpan - 1));
							if (taken == null)
							{
								item.Row = r;
								item.Column = c;
								item.RowSpan = 1;
								item.ColumnSpan = 1;
								item.IsUndefined = false;
								item.IsHidden = false;
								// Break leaves the column loop; the row loop then stops because
								// IsUndefined is now false.
								break;
							}
						}
					}
				}

				// Covers items that found no free cell and items left outside a shrunken grid.
				// They are marked defined and hidden, so later layouts leave them alone until they
				// are unhidden.
				if (item.IsUndefined || item.Column >= Columns || item.Row >= Rows)
				{
					item.IsUndefined = false;
					item.IsHidden = true;  // Set it as hidden too.
				}
			}
		}

		public TalmeVio.Model.DashboardTarget ActiveDashboardTarget
		{
			get { return ActiveTarget?.DashboardTarget; }
			set
			{
				// A target with ID -1 gets a fresh view model that is not added to Targets.
				if (value?.TargetID == -1)
				{
					ActiveTarget = new DashboardTargetViewModel(_ctx, value);
					return;
				}

				// Any other value must already be the model of an entry in Targets; otherwise
				// ActiveTarget becomes null.
				ActiveTarget = Targets.FirstOrDefault(t => t.DashboardTarget == value);
			}
		}

		public SyncedSerialisableObservableCollection<DashboardTarget, DashboardTargetViewModel> Targets { get; private set; }


		DashboardItemViewModel _activeItem;

		public DashboardItemViewModel ActiveItem
		{
			get { return _activeItem; }
			set
			{
				if (!ReferenceEquals(_activeItem, value))
				{
					// Focus moves from the old item to the new one, and the model is told which
					// item was activated.
					if (_activeItem != null)
						_activeItem.HasFocus = false;
					_activeItem = value;
					if (_activeItem != null)
					{
						_activeItem.HasFocus = true;
						Dashboard.ControlActivated(_activeItem.DashboardItem);
					}
					OnPropertyChanged(nameof(ActiveItem));
					OnPropertyChanged(nameof(HasActiveItem));
				}
			}
		}

		public bool HasActiveItem
		{
			get { return ActiveItem != null; }
		}

		bool _designMode;

		public bool DesignMode
		{
			get { return _designMode; }
			set
			{
				if (_designMode != value)
				{
					_designMode = value;
					OnPropertyChanged(nameof(DesignMode));
				}
			}
		}


		public IEnumerable<DashboardItemViewModel> HiddenItems
		{
			// A deferred query, re-evaluated on each read, so it needs the HiddenItems
			// notifications raised elsewhere.
			get { return Items.Where(i => i.IsHidden); }
		}


		SyncedObservableCollection<DashboardItem, DashboardItemViewModel> _items;

		public SyncedObservableCollection<DashboardItem, DashboardItemViewModel> Items
		{
			get { return _items; }
			set
			{
				if (!ReferenceEquals(_items, value))
				{
					// The handlers are moved from the old collection to the new one so that events
					// from a replaced collection no longer reach this view model.
					if (_items != null)
					{
						_items.CollectionChanged -= _items_CollectionChanged;
						_items.ItemPropertyChanged -= _items_ItemPropertyChanged;
					}

					_items = value;

					if (_items != null)
					{
						_items.CollectionChanged += _items_CollectionChanged;
						_items.ItemPropertyChanged += _items_ItemPropertyChanged;
					}

					OnPropertyChanged(nameof(Items));
					OnPropertyChanged(nameof(HiddenItems));
				}
			}
		}

		bool _settingUpCategories;
		private void _items_ItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (_settingUpCategories)
				return;

			// See if Category changed...
			if (e.PropertyName == nameof(DashboardItemViewModel.SelectedCategories) || e.PropertyName == "ItemContainedObject")
			{
				if (sender is DashboardItemViewModel item)
				{
					item.Item?.UpdateCaption();
					item.OnPropertyChanged(nameof(DashboardItemViewModel.Caption));
				}
				UpdateLinks();
			}

			// Unhiding an item in design mode places it in ActiveCell when a cell is selected.
			// Otherwise the item is marked undefined and LayoutNewItems finds it a free cell.
			if (e.PropertyName == nameof(DashboardItemViewModel.IsHidden) && DesignMode)
			{
				if (sender is DashboardItemViewModel item && !item.IsHidden)
				{
					if (ActiveCell != Rectangle.Empty)
					{
						item.Column = ActiveCell.X;
						item.Row = ActiveCell.Y;
						item.ColumnSpan = ActiveCell.Width;
						item.RowSpan = ActiveCell.Height;
					}
					else
						item.IsUndefined = true;

					LayoutNewItems();
				}
			}

			if (e.PropertyName == nameof(DashboardItemViewModel.IsHidden))
				OnPropertyChanged(nameof(HiddenItems));
		}

		private void _items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Any change to the item list rebuilds links, places undefined items and refreshes
			// HiddenItems.
			UpdateLinks();

			LayoutNewItems();


			OnPropertyChanged(nameof(HiddenItems));
		}

		public double RowHeight
		{
			// A fixed value; no setting changes it.
			get { return 100; }
		}

		public int ViewedColumns
		{
			// Falls back to 1 when no target is active, as Rows, Columns and Ratio do.
			get { return ActiveTarget?.ViewedColumns ?? 1; }
			set
			{
				if (ActiveTarget != null)
					ActiveTarget.ViewedColumns = value;

				OnPropertyChanged(nameof(ViewedColumns));
			}
		}

		public bool LockAspectRatio
		{
			get { return ActiveTarget?.LockAspectRatio ?? false ; }
		}

		public double Ratio
		{
			get { return ActiveTarget?.Ratio ?? 1; }
		}

		public int ViewedRows
		{
			get { return ActiveTarget?.ViewedRows ?? 1; }
			set
			{
				if (ActiveTarget != null)
					ActiveTarget.ViewedRows = value;

				OnPropertyChanged(nameof(ViewedRows));
			}
		}


		public int Rows
		{ 
			get { return ActiveTarget?.Rows ?? 1; }
			set 
			{
				// Unlike Columns, Rows raises its notification even when nothing is active or the
				// value is unchanged.
				if (ActiveTarget != null)
				{
					ActiveTarget.Rows = value;
					LayoutNewItems();
				}

				OnPropertyChanged(nameof(Rows));
			}
		}

		public int Columns
		{
			get { return ActiveTarget?.Columns ?? 1; }
			set 
			{
				// Columns only lays out and notifies when a target is active and the value
				// actually changes.
				if (ActiveTarget != null && ActiveTarget.Columns != value)
				{
					ActiveTarget.Columns = value;
					LayoutNewItems();
					OnPropertyChanged(nameof(Columns));
				}
			}
		}

		public bool? IsLandscape
		{
			get { return ActiveTarget?.IsLandscape; }
			set 
			{
				if (ActiveTarget != null)
				{
					ActiveTarget.IsLandscape = value.Value;
					OnPropertyChanged(nameof(IsLandscape));
				}
			}
		}

		public IEnumerable<DashboardUnits> UnitOfMeasures
		{
			get { return System.Enum.GetValues(typeof(DashboardUnits)).Cast<DashboardUnits>(); }
		}

		DashboardUnits _unitOfMeasure;

		/// <summary>
		/// Separate from each target's own UnitOfMeasure. This factor is applied on top of the
		/// value the target already scales by its unit, so the two agree only while the target
		/// stays at Inches.
		/// </summary>
		public DashboardUnits UnitOfMeasure
		{
			get { return _unitOfMeasure; }
			set
			{
				if (_unitOfMeasure != value)
				{
					_unitOfMeasure = value;
					OnPropertyChanged(nameof(UnitOfMeasure));
					OnPropertyChanged(nameof(LowerRange));
					OnPropertyChanged(nameof(UpperRange));
				}
			}
		}

		public string Description
		{
			get { return ActiveTarget?.Description; }
			set
			{
				if (ActiveTarget != null)
				{
					ActiveTarget.Description = value;
					OnPropertyChanged(nameof(Description));
				}
			}
		}

		private double UnitOfMeasureConversion
		{
			get
			{
				return UnitOfMeasure switch
				{
					DashboardUnits.Inches => 1,
					_ => 2.54,
				};
			}
		}
		/// <summary>
		/// Null when no target is active or no range is set; the product with the factor stays
		/// null.
		/// </summary>
		public double? LowerRange
		{
			get
			{
				var v = ActiveTarget?.LowerRange;
				double c = UnitOfMeasureConversion;

				return v * c;
			}
			set
			{
				if (ActiveTarget != null)
				{
					// Divides by the same factor the getter multiplies by before storing on the
					// target. Setting a range with no active target is ignored.
					var v = value is double d ? d / UnitOfMeasureConversion : (double?)null;

					ActiveTarget.LowerRange = v;
					OnPropertyChanged(nameof(LowerRange));
				}
			}
		}

		public double? UpperRange
		{
			get
			{
				var v = ActiveTarget?.UpperRange;
				double c = UnitOfMeasureConversion;

				return v * c;
			}
			set
			{
				if (ActiveTarget != null)
				{
					var v = value is double d ? d / UnitOfMeasureConversion : (double?)null;

					ActiveTarget.UpperRange = v;
					OnPropertyChanged(nameof(UpperRange));
				}
			}
		}

		public ICommand EditCategories { get; set; }

		public ICommand EditTargets { get; set; }

		public Rectangle ActiveCell { get; set; }

		public DashboardTargetsEditorViewModel TargetsEditorViewModel { get; set; }
		public ICommand DeleteActiveTarget { get; set; }
		/// <summary>
		/// Deletion runs only after the user confirms. It is delegated to the targets editor, whose
		/// Targets collection is this one, and then the first remaining target, or null, becomes
		/// active.
		/// </summary>
		private void DoDeleteActiveTarget()
		{
			if (FormExtensions.ShowDialog<IMessageBox>(f =>
			{
				f.Caption = this.GetString("TalmeVio");
				f.Text = this.GetString("deleteTargetCheck");
				f.Button = System.Windows.MessageBoxButton.OKCancel;
				f.Icon = System.Windows.MessageBoxImage.Question;
			}).GetValueOrDefault())
			{
				TargetsEditorViewModel.Delete.Execute(null);

				ActiveTarget = Targets.FirstOrDefault();
			}
		}

		public ICommand AddTarget { get; set; }
		private void DoAddTarget()
		{
			// The editor adds to the shared Targets collection, and the last entry in that
			// collection is then made active.
			TargetsEditorViewModel.Add.Execute(null);

			ActiveTarget = Targets.LastOrDefault();

			// Adding a target closes the presets popup.
			ShowPresetsPopup = false;
		}

		bool _showPresetsPopup;

		public bool ShowPresetsPopup 
		{ 
			get { return _showPresetsPopup; }
			set
			{
				if (ShowPresetsPopup != value)
				{
					_showPresetsPopup = value;
					OnPropertyChanged(nameof(ShowPresetsPopup));
				}
			}
		}

		public ICommand ShowAllItems { get; set; }
		public ICommand HideAllItems { get; set; }
		/// <summary>
		/// Each IsHidden change passes through _items_ItemPropertyChanged, so in design mode
		/// showing all items also places each newly shown item.
		/// </summary>
		void SetAllItemsVisibility(bool visible)
		{
			foreach (var item in Items)
				item.IsHidden = !visible;
		}
	}
}
