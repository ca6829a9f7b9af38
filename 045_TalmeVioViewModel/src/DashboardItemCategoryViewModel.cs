/*
 * Gives one dashboard item its own view of a shared master category. Every property change on the
 * master is re-raised under the same name, so Colour, Description and IsHighlighted bindings
 * refresh. IsSelected belongs to this item alone.
 */
using System;
using System.Drawing;

namespace TalmeVio.ViewModel
{
	using Model;

	public class DashboardItemCategoryViewModel : ViewModelBase
	{
		public DashboardCategoryViewModel MasterCategory { get; private set; }

		public DashboardItemCategoryViewModel(ApplicationContext ctx, DashboardCategoryViewModel category, bool isSelected) : base(ctx)
		{
			MasterCategory = category;
			MasterCategory.PropertyChanged += _masterCategory_PropertyChanged;
			// Set on the field, so no change notification is raised during construction.
			_isSelected = isSelected;
		}

		private void _masterCategory_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			OnPropertyChanged(e.PropertyName);
		}

		public bool IsHighlighted
		{
			get { return MasterCategory.IsHighlighted; }
			// Written to the master, so every item wrapping the same category sees the change
			// through the forwarded event.
			set { MasterCategory.IsHighlighted = value; }
		}

		public Color Colour => MasterCategory.Colour;

		public string Description => MasterCategory.Description;

		public Guid Guid => MasterCategory.Guid;

		private bool _isSelected;
		public bool IsSelected
		{
			get { return _isSelected; }
			set
			{
				if (_isSelected != value)
				{
					_isSelected = value;
					OnPropertyChanged("IsSelected");
				}
			}
		}
	}
}
