using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// Fires events only once at the end of an operation
	/// </summary>
	public class ListViewSingleFiringEvent : ListView
	{
		#region Construction

		/// <summary>
		/// Defaults to a 5 ms merge window for both selection events.
		/// </summary>
		public ListViewSingleFiringEvent()
			: this(5)
		{
		}


		private System.Windows.Forms.Timer _ItemSelectionChangedTimer = new System.Windows.Forms.Timer();
		private ListViewItemSelectionChangedEventArgs _ItemSelectionChangedEventArgs;

		private System.Windows.Forms.Timer _SelectedIndexChangedTimer = new System.Windows.Forms.Timer();
		private EventArgs _SelectedIndexChangedEventArgs;


		public ListViewSingleFiringEvent(int interval)
		{
			_ItemSelectionChangedTimer.Interval = interval;
			_SelectedIndexChangedTimer.Interval = interval;

			// The tick re-enters the override while the timer is still enabled, so it takes the
			// "second event" branch: the timer stops and the stored args reach the base handler.
			_ItemSelectionChangedTimer.Tick += (sender, e) =>
			{
				OnItemSelectionChanged(_ItemSelectionChangedEventArgs);
				// Cleared only after the handler runs, because that handler reads the stored args.
				_ItemSelectionChangedEventArgs = null;
			};

			_SelectedIndexChangedTimer.Tick += (sender, e) =>
			{
				OnSelectedIndexChanged(_SelectedIndexChangedEventArgs);
				_SelectedIndexChangedEventArgs = null;
			};
		}
		#endregion


		#region Public Properties

		/// <summary>
		/// If true, then click comes through even on empty area
		/// </summary>
		[DefaultValue(false)]
		public bool FireClickEventOnEmptyArea { get; set; }


		/// <summary>
		/// If true, events will be suspended
		/// </summary>
		[DefaultValue(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public bool SuspendChangeEvents { get; set; }

		#endregion


		#region Overrides

		/// <summary>
		/// Overrid
		/// </summary>
		protected override void OnItemSelectionChanged(ListViewItemSelectionChangedEventArgs e)
		{
			// While suspended, notifications are dropped, not queued, so nothing fires for them
			// after resuming.
			if (SuspendChangeEvents)
			{
				// Suspended 
				_ItemSelectionChangedTimer.Stop();
			}
			else if (_ItemSelectionChangedTimer.Enabled)
			{
				// Timer already running.  Must be a second event, so fire it.
				_ItemSelectionChangedTimer.Stop();
				// A second notification inside the window is raised at once with its own args, and
				// the first one's stored args are never raised.
				base.OnItemSelectionChanged(e);
			}
			else
			{
				// First time, arm the timer
				_ItemSelectionChangedEventArgs = e;
				_ItemSelectionChangedTimer.Start();
			}
		}


		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			if (SuspendChangeEvents)
			{
				// Suspended 
				_SelectedIndexChangedTimer.Stop();
			}
			else if (_SelectedIndexChangedTimer.Enabled)
			{
				// Timer already running.  Must be a second event, so fire it.
				_SelectedIndexChangedTimer.Stop();
				base.OnSelectedIndexChanged(e);
			}
			else
			{
				// First time, arm the timer
				_SelectedIndexChangedEventArgs = e;
				_SelectedIndexChangedTimer.Start();
			}
		}


		protected override void OnMouseDown(MouseEventArgs e)
		{
			// The base handler runs first, so a click on empty space is raised after MouseDown.
			base.OnMouseDown(e);

			// Empty space logic.
			if (FireClickEventOnEmptyArea)
			{
				ListViewHitTestInfo hit = HitTest(e.Location);
				// Only a hit on no item or part counts as empty space.
				if (hit.Location == ListViewHitTestLocations.None)
				{
					OnClick(EventArgs.Empty);
				}
			}
		}
		#endregion

	}
}
