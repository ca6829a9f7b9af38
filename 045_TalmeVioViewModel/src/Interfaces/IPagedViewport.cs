/*
 * Declares a data container for a PagedViewport with view refresh, cell click and double-click
 * events, an after-refresh event, cell edit handling, and per-viewport lookup and refresh by Guid.
 */
using System;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IPagedViewport : IDataContainer
	{
		TalmeVio.Model.PagedViewport PagedViewport { get; set; }
		void RefreshView();

        event EventHandler<TalmeVio.EventArgs<Range>> CellDoubleClick;
        event EventHandler<TalmeVio.EventArgs<Tuple<Range, Rectangle>>> CellClick;

        event EventHandler AfterRefreshView;

        bool HasViewPort(Guid guid);
        void RefreshViewport(Guid guid);
        bool HandleCellEdit(Range curPos, Rectangle position);
    }
}
