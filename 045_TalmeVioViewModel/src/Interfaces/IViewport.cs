/*
 * Declares a data container for a Viewport with RefreshView, cell click and double-click events,
 * an after-refresh event and HandleCellEdit, following the paged viewport contract.
 */
using System;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IViewport : IDataContainer
    {
        TalmeVio.Model.Viewport Viewport { get; set; }
		/// <summary>
		/// blnUpdateSplitLocation defaults to false when the caller omits it.
		/// </summary>
		void RefreshView(bool blnUpdateSplitLocation = false);

        event EventHandler<TalmeVio.EventArgs<Range>> CellDoubleClick;
        event EventHandler<TalmeVio.EventArgs<Tuple<Range, Rectangle>>> CellClick;

		event EventHandler AfterRefreshView;

        bool HandleCellEdit(Range curPos, Rectangle position);
	}
}
