/*
 * Declares a floating control whose SetObjects takes an untyped workbook set, workbook, sheet and
 * pager, with refresh, edit, popup menu and bitmap capture.
 */
using System;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
    public interface IPager : IFloatingUserControl
    {
        void SetObjects(object oWorkbookset, object oWB, object oSheet, object oPager);

        event EventHandler Deleted;
        event EventHandler DataChanged;

		void RefreshPager();
		void EditPager();
		void ShowPopupMenu();

		bool IsDashboardItem { get; set; }
        System.Drawing.Bitmap GetBitmap();
	}
}
