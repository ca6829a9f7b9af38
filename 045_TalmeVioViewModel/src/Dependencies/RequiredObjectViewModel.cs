/*
 * Holds one selectable required-object entry: a caption, a GUID and whether it sits on the current
 * sheet, all fixed at construction, plus an IsChecked flag that starts true and raises change
 * notifications.
 */
using System;

namespace TalmeVio.ViewModel.Dependencies
{
	public class RequiredObjectViewModel : ViewModelBase
	{
		public RequiredObjectViewModel(ApplicationContext ctx, string caption, Guid guid, bool isOnThisSheet) : base(ctx)
		{
			_caption = caption;
			_guid = guid;
			_isOnThisSheet = isOnThisSheet;
			IsChecked = true;
		}

		public string Caption => _caption;

		public Guid Guid => _guid;

		public bool IsOnThisSheet => _isOnThisSheet;

		public bool IsChecked
		{
			get => _isChecked;
			set
			{
				if (IsChecked != value)
				{
					_isChecked = value;
					OnPropertyChanged(nameof(IsChecked));
				}
			}
		}

		string _caption;
		bool _isChecked;
		Guid _guid = Guid.Empty;
		bool _isOnThisSheet;
	}
}
