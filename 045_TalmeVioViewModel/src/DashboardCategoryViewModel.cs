/*
 * Wraps a DashboardCategory, held as the editing object. Colour and Description write through to
 * the model and notify only on a real change, and they tolerate a null category. IsHighlighted is
 * view-only state that is never stored in the model.
 */
using TalmeVio.Model;
using System;
using System.Drawing;

namespace TalmeVio.ViewModel
{
	using Model;

	public class DashboardCategoryViewModel : SerialisableObjectViewModelBase
	{
		public DashboardCategory Category { get { return EditingObject as DashboardCategory; } }


		public DashboardCategoryViewModel(ApplicationContext ctx, DashboardCategory category) { EditingObject = category; }

		/// <summary>
		/// Unlike Colour and Description, this reads Category without a null check.
		/// </summary>
		public Guid Guid { get { return Category.Guid; } }

		public Color Colour
		{
			// With no category, the colour reads as Color.Empty.
			get { return Category == null ? Color.Empty : Category.Color; }
			set
			{
				if (Category != null && Category.Color != value)
				{
					Category.Color = value;
					OnPropertyChanged("Colour");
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

		public string Description
		{
			get { return Category?.Description; }
			set
			{
				if (Category != null && Category.Description != value)
				{
					Category.Description = value;
					OnPropertyChanged("Description");
				}
			}
		}
	}
}
