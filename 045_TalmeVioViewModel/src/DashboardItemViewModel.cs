/*
 * Wraps a DashboardItem for display and editing. The constructor picks a content view-model from
 * the runtime type of the contained object. The item's Categories list mirrors a master category
 * collection, each entry selected when its Guid is in AssignedCategories, and selection changes
 * write back to that list. Layout and appearance properties read and write the config of the
 * ActiveTarget. Changing the target raises a change notification for every property.
 */
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.PowerBI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Collections;
using IList = System.Collections.IList;
using TalmeVio.Model.Widgets;

namespace TalmeVio.ViewModel
{
	public class DashboardItemViewModel : ViewModelBase
	{
		/// <summary>
		/// Kept so the setter can unsubscribe from and unmirror the previous collection.
		/// </summary>
		public SyncedObservableCollection<DashboardCategory, DashboardCategoryViewModel> _masterCategories;

		public SyncedObservableCollection<DashboardCategory, DashboardCategoryViewModel> MasterCategories
		{
			set
			{
				// The old collection is detached and its wrappers removed before the new one is
				// attached. This keeps Categories from mixing items of two collections. Setting
				// null just clears the mirror.
				if (_masterCategories != null)
				{
					_masterCategories.CollectionChanged -= _masterCategories_CollectionChanged;
					RemoveCategories(_masterCategories);
				}

				_masterCategories = value;

				if (_masterCategories != null)
				{
					_masterCategories.CollectionChanged += _masterCategories_CollectionChanged;
					AddCategories(_masterCategories);
				}
			}
		}

		

		public DashboardItemViewModel(ApplicationContext ctx, DashboardItem item, SyncedObservableCollection<DashboardCategory, DashboardCategoryViewModel> categories) : base(ctx)
		{
			// Categories and DashboardItem must exist before MasterCategories is set, because
			// AddCategories adds to the first and reads AssignedCategories from the second.
			Categories = new ObservableCollection<DashboardItemCategoryViewModel>();

			DashboardItem = item;
			MasterCategories = categories;
			ApplySettingToAllConfigs = new RelayCommand(_ => ApplySettingToAllConfigsImpl());

			// The tests run in order and the first match wins. A type deriving from an earlier
			// listed type gets that earlier view-model. A slicer is refreshed right after its
			// model is set.
			if (item.ContainedObject is DimensionSlicer)
			{
				Item = new DimensionSlicerViewModel(ctx);
				((DimensionSlicerViewModel)Item).SetDimensionSlicer(item.ContainedObject as DimensionSlicer);
				((DimensionSlicerViewModel)Item).RefreshSlicer(false, false);
			}
			else if (item.ContainedObject is SmallMultipleChart)
			{
				Item = new SmallMultipleViewModel(ctx, item.ContainedObject as SmallMultipleChart);
			}
			else if (item.ContainedObject is Viewport)
			{
				Item = new ViewportViewModel(ctx, item.ContainedObject as Viewport);
			}
			else if (item.ContainedObject is Map)
			{
				Item = new MapViewModel(ctx, item.ContainedObject as Map);
			}
			else if (item.ContainedObject is Treemap)
			{
				Item = new TreemapViewModel(ctx, item.ContainedObject as Treemap);
			}
			else if (item.ContainedObject is DashboardLabel)
			{
				Item = new DashboardLabelViewModel(ctx, item.ContainedObject as DashboardLabel);
			}
			else if (item.ContainedObject is DimensionSlicerList)
			{
				Item = new DimensionSlicerListViewModel(ctx, item.ContainedObject as DimensionSlicerList);
			}
			else if (item.ContainedObject is PagedViewport)
			{
				Item = new PagedViewportViewModel(ctx, item.ContainedObject as PagedViewport);
			}
			else if (item.ContainedObject is Repeater)
			{
				Item = new RepeaterViewModel(ctx, item.ContainedObject as Repeater);
			}
			else if (item.ContainedObject is Pager)
			{
				Item = new PagerViewModel(ctx, item.ContainedObject as Pager);
			}
			else if (item.ContainedObject is WidgetContainer)
			{
				Item = new WidgetContainerViewModel(ctx, item.ContainedObject as WidgetContainer);
			}
			else if (item.ContainedObject is TalmeVio.Model.PowerBI.Report)
			{
				Item = new ReportViewModel(ctx, item.ContainedObject as TalmeVio.Model.PowerBI.Report);
			}
			else if (item.ContainedObject is TalmeVio.Model.PowerBI.Dashboard)
			{
				Item = new PowerBI.DashboardViewModel(ctx, item.ContainedObject as TalmeVio.Model.PowerBI.Dashboard);
			}
			else if (item.ContainedObject is TalmeVio.Model.PowerBI.Tile)
			{
				Item = new TileViewModel(ctx, item.ContainedObject as TalmeVio.Model.PowerBI.Tile);
			}
			else
			{
				// For any other type, Item, Title and Footer stay null and no item events are
				// hooked. Caption is then null, and reading Edit or Delete throws.
				return;
			}

			Title = new DashboardTitleViewModel(ctx, item.Title, this);

			Footer = new DashboardTitleViewModel(ctx, item.Footer, this);

			Item.PropertyChanged += Item_PropertyChanged;
			Item.Edited += Item_Edited;
		}

		private void Item_Edited(object sender, EventArgs e)
		{
			// Re-raised under a different name, so bindings on ItemContainedObject refresh when
			// the content is edited.
			OnPropertyChanged("ItemContainedObject");
		}

		public ICommand ApplySettingToAllConfigs { get; private set; }

		private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Caption" || e.PropertyName == "Name")
				OnPropertyChanged("Caption");
		}

		/// <summary>
		/// When Item has no caption, a resource keyed by the model type name is used; for example,
		/// an uncaptioned Map looks up "dashItemMap".
		/// </summary>
		public string Caption
		{
			get
			{
				var c = Item?.Caption;
				if (String.IsNullOrEmpty(c) && Item != null)
					return TextResources.GetString("dashItem" + DashboardItem.ContainedObject.GetType().Name);
				else
					return c;
			}
		}

		private void Category_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var cat = sender as DashboardItemCategoryViewModel;

			if (e.PropertyName == "IsSelected")
			{
				// The Contains checks keep AssignedCategories free of duplicates and make repeated
				// events harmless.
				if (cat.IsSelected && !DashboardItem.AssignedCategories.Contains(cat.Guid))
					DashboardItem.AssignedCategories.Add(cat.Guid);
				if (!cat.IsSelected && DashboardItem.AssignedCategories.Contains(cat.Guid))
					DashboardItem.AssignedCategories.Remove(cat.Guid);

				OnPropertyChanged("SelectedCategories");
			}

			if (e.PropertyName == "IsHighlighted")
			{
				// The lookup normally returns the sender itself. The item is highlighted only when
				// it has that category selected and the category is highlighted. Turning highlight
				// off leaves HighlightColour as it was.
				var cv = Categories.FirstOrDefault(c => c.MasterCategory == cat.MasterCategory);
				IsHighlighted = cv.IsSelected && cv.IsHighlighted;

				if (IsHighlighted)
					HighlightColour = cv.Colour;
			}
		}

		private ICommand _editCategories;
		public ICommand EditCategories
		{
			get { return _editCategories; }
			set { if (_editCategories != value) { _editCategories = value; OnPropertyChanged("EditCategories"); } }
		}

		public DashboardTitleViewModel Footer { get; set; }

		public DashboardTitleViewModel Title { get; set; }

		private Color _hightlightColour;
		public Color HighlightColour
		{
			get { return _hightlightColour; }
			set
			{
				if (_hightlightColour != value)
				{
					_hightlightColour = value;
					OnPropertyChanged("HighlightColour");
				}
			}
		}

		private bool _isHighlighted;
		public bool IsHighlighted
		{
			get { return _isHighlighted; }
			set
			{
				if (_isHighlighted != value)
				{
					_isHighlighted = value;
					OnPropertyChanged("IsHighlighted");
				}
			}
		}

		/// <summary>
		/// A new snapshot is built on each read. Add, remove and selection changes raise its
		/// notification.
		/// </summary>
		public ReadOnlyCollection<DashboardItemCategoryViewModel> SelectedCategories => new ReadOnlyCollection<DashboardItemCategoryViewModel>(Categories.Where(c => c.IsSelected).ToList());

		

		public ObservableCollection<DashboardItemCategoryViewModel> Categories { get; private set; }

		private void _masterCategories_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// A replace carries both lists, so old wrappers are removed before new ones are added.
			if (e.OldItems != null)
				RemoveCategories(e.OldItems);

			if (e.NewItems != null)
				AddCategories(e.NewItems);
		}

		private void RemoveCategories(IList oldItems)
		{
			foreach (DashboardCategoryViewModel c in oldItems)
			{
				// Matched by master reference. Items without a wrapper are skipped, and the
				// handler is detached before removal.
				var cat = Categories.FirstOrDefault(dic => dic.MasterCategory == c);
				if (cat != null)
				{
					cat.PropertyChanged -= Category_PropertyChanged;
					Categories.Remove(cat);
				}
			}

			OnPropertyChanged("SelectedCategories");
		}

		private void AddCategories(IList newItems)
		{
			foreach (DashboardCategoryViewModel c in newItems)
			{
				// Initial selection comes from whether the category's Guid is already assigned to
				// the item.
				var dic = new DashboardItemCategoryViewModel(_ctx, c, DashboardItem.AssignedCategories.Contains(c.Guid));
				dic.PropertyChanged += Category_PropertyChanged;
				Categories.Add(dic);
			}

			OnPropertyChanged("SelectedCategories");
		}

		public DashboardItem DashboardItem { get; private set; }
		public ResizeableControlViewModel Item { get; set; }

		private DashboardTargetViewModel _activeTarget;
		public DashboardTargetViewModel ActiveTarget
		{
			get { return _activeTarget; }
			// A null property name signals that all properties changed, since every config-backed
			// property now reads another target's config.
			set { if (_activeTarget != value) { _activeTarget = value; OnPropertyChanged(null); } }
		}

		/// <summary>
		/// GetConfig runs again on every access. Without a target, a fresh default config is
		/// returned each time, so writes are discarded and reads give defaults.
		/// </summary>
		DashboardItemConfig ActiveConfig
		{
			get
			{
				if (ActiveTarget != null)
					return DashboardItem.GetConfig(ActiveTarget.TargetID);

				return new DashboardItemConfig();
			}
		}

		public int Row
		{
			get { return ActiveConfig.Row; }
			set
			{
				if (ActiveConfig.Row != value)
				{
					ActiveConfig.Row = value;
					OnPropertyChanged("Row");
				}
			}
		}

		public int RowSpan
		{
			get { return ActiveConfig.RowSpan; }
			set
			{
				if (ActiveConfig.RowSpan != value)
				{
					ActiveConfig.RowSpan = value;
					OnPropertyChanged("RowSpan");
				}
			}
		}

		public int Column
		{
			get { return ActiveConfig.Column; }
			set
			{
				if (ActiveConfig.Column != value)
				{
					ActiveConfig.Column = value;
					OnPropertyChanged("Column");
				}
			}
		}

		public int ColumnSpan
		{
			get { return ActiveConfig.ColumnSpan; }
			set
			{
				if (ActiveConfig.ColumnSpan != value)
				{
					ActiveConfig.ColumnSpan = value;
					OnPropertyChanged("ColumnSpan");
				}
			}
		}

		

		private bool _hasFocus;
		public bool HasFocus
		{
			get { return _hasFocus; }
			set
			{
				if (HasFocus != value)
				{
					_hasFocus = value;
					OnPropertyChanged("HasFocus");
				}
			}
		}

		/// <summary>
		/// Unlike its neighbours, this setter raises no change notification.
		/// </summary>
		public bool IsUndefined
		{
			get { return ActiveConfig.IsUndefined; }
			set { ActiveConfig.IsUndefined = value; }
		}

		public bool IsHidden
		{
			get { return ActiveConfig.Hidden; }
			set
			{
				if (ActiveConfig.Hidden != value)
				{
					ActiveConfig.Hidden = value;
					OnPropertyChanged("IsHidden");
				}
			}
		}

		public bool ShowAsPopup
		{
			get { return ActiveConfig.ShowAsPopup; }
			set
			{
				if (ShowAsPopup != value)
				{
					ActiveConfig.ShowAsPopup = value;
					OnPropertyChanged("ShowAsPopup");
				}
			}
		}

		public IEnumerable<Positions> LabelPositions
		{
			// Lists every Positions value, for use in a picker.
			get { return System.Enum.GetValues(typeof(Positions)).Cast<Positions>(); }
		}

		public Color BorderColour
		{
			get { return ActiveConfig.BorderColour; }
			set
			{
				if (ActiveConfig.BorderColour != value)
				{
					ActiveConfig.BorderColour = value;
					OnPropertyChanged("BorderColour");
					// Title and Footer are notified too, so their borders refresh with the item's
					// border.
					Footer?.OnPropertyChanged("BorderColour");
					Title?.OnPropertyChanged("BorderColour");
				}
			}
		}

		public double BorderThickness
		{
			get { return ActiveConfig.BorderThickness; }
			set
			{
				if (ActiveConfig.BorderThickness != value)
				{
					ActiveConfig.BorderThickness = value;
					OnPropertyChanged("BorderThickness");
					Title?.OnPropertyChanged("BorderThickness");
					Footer?.OnPropertyChanged("BorderThickness");
				}
			}
		}

		public bool DisplayZoomControls
		{
			get { return ActiveConfig.DisplayZoomControls; }
			set
			{
				if (DisplayZoomControls != value)
				{
					ActiveConfig.DisplayZoomControls = value;
					OnPropertyChanged("DisplayZoomControls");
				}
			}
		}

		public bool ShowTitle
		{
			get { return ActiveConfig.ShowTitle; }
			set
			{
				if (ShowTitle != value)
				{
					ActiveConfig.ShowTitle = value;
					OnPropertyChanged("ShowTitle");
				}
			}
		}

		public bool ShowFooter
		{
			get { return ActiveConfig.ShowFooter; }
			set
			{
				if (ShowFooter != value)
				{
					ActiveConfig.ShowFooter = value;
					OnPropertyChanged("ShowFooter");
				}
			}
		}

		/// <summary>
		/// Copies the five appearance settings from the active config onto every other target's
		/// config. Position, spans, Hidden, ShowAsPopup and IsUndefined are not copied. Nothing
		/// happens without a target.
		/// </summary>
		private void ApplySettingToAllConfigsImpl()
		{
			if (ActiveTarget == null)
				return;

			foreach (var config in DashboardItem.Configs)
			{
				if (config.TargetID != ActiveConfig.TargetID)
				{
					config.BorderColour = ActiveConfig.BorderColour;
					config.BorderThickness = ActiveConfig.BorderThickness;
					config.DisplayZoomControls = ActiveConfig.DisplayZoomControls;
					config.ShowTitle = ActiveConfig.ShowTitle;
					config.ShowFooter = ActiveConfig.ShowFooter;
				}
			}
		}
		/// <summary>
		/// Both commands come straight from the content view-model.
		/// </summary>
		public ICommand Edit => Item.Edit;

		public ICommand Delete => Item.Delete;
	}
}
