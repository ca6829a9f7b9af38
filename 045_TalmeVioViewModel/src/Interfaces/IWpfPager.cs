/*
 * Data container contract that receives a pager object, refreshes or edits it, and raises report
 * refreshes.
 */
namespace TalmeVio.ViewModel.Interfaces
{
    using TalmeVio.Model;
    using System;
    using Model;

    public interface IWpfPager: IDataContainer
    {
        void SetObjects(Pager oPager);
        event EventHandler RefreshReports;

        void RefreshPager();

        void EditPager();
    }
}
