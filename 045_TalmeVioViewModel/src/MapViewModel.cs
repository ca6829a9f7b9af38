/*
 * Wraps a Map model for a resizeable control. It copies the map's caption once, and raises
 * EditRequested or RefreshRequested events when an edit or refresh is asked for, leaving the
 * actual work to the listeners.
 */
using System;
using System.Windows.Input;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
	public class MapViewModel : ResizeableControlViewModel
	{
		public MapViewModel(ApplicationContext ctx, Map map) : base(ctx)
		{
			Map = map;
			Caption = map.Caption;
			Refresh = new RelayCommand((_) => OnRefresh());
		}

		public Map Map { get; private set; }

		public event EventHandler EditRequested;
		public event EventHandler RefreshRequested;

		internal override void OnEdit()
		{
			EditRequested?.Invoke(this, EventArgs.Empty);
		}

		private void OnRefresh()
		{
			RefreshRequested?.Invoke(this, EventArgs.Empty);
		}
		public ICommand Refresh { get; set; }
	}
}
