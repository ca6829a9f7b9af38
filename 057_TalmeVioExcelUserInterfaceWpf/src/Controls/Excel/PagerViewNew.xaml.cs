/*
 * Shows a pager for a report and keeps it in step with the workbook. When paging changes or the
 * pager is edited in a dialog, it refreshes the view model, writes the paging figures into the
 * pager's output cells and refreshes the dependent reports. Events come from the PagerViewModel,
 * hooked in a data-context handler of its own beside the base class's. Deleting asks the user,
 * removes the pager from each worksheet holding it and requests a report refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Excel.Model;
using TalmeVio.Data;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for PagerViewNew.xaml
    /// </summary>
    public partial class PagerViewNew : ExcelResizeableControl, IWpfPager
    { 
        private WorkbookSet _workbookset;
        ApplicationContext _ctx = null;

        TalmeVio.Model.Workbook _workbook = null;
        
        public PagerViewNew()
        {
            this.InitializeComponent();
            _ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
            _workbookset = ServiceProvider.Current.GetInstance<WorkbookSet>();
            _workbook = _ctx.Workbook;
            
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(PagerViewNew_DataContextChanged);
            DashboardItemView.OnNewDashboardControl(this);
        }

      /// <summary>
      /// Handles only the pager-specific events; the old model is detached before the new one is
      /// hooked.
      /// </summary>
      private void PagerViewNew_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
	 var oldval = e.OldValue as PagerViewModel;
	 if (oldval != null)
	 {
	   oldval.EditRequested -= Newval_EditRequested;
		   oldval.PagingChanged -= Newval_PagingChanged;
         }
	 var newval = e.NewValue as PagerViewModel;
	 if (newval != null)
	 {
	   newval.EditRequested += Newval_EditRequested;
		   newval.PagingChanged += Newval_PagingChanged;
	 }
      }

      private void Newval_PagingChanged(object sender, EventArgs e)
      {
  	PagingChanged();
      }

      private void Newval_EditRequested(object sender, EventArgs e)
      {
	 EditPager();
      }

      public void EditPager()
        {           
         // Only a dialog result of true refreshes; cancelling leaves the pager as it is.
         if (FormExtensions.ShowDialog<IPagerEditor>(frm => frm.SetContext(_workbookset, _workbook, Pager), null)==true)
         {
            RefreshPager();
               PagingChanged();
            }
        }

        public PagerViewModel ViewModel => this.DataContext as PagerViewModel;
        public TalmeVio.Model.Pager Pager => ViewModel?.Pager;

        public override TalmeVio.Model.IFloatingObject FloatingObject => Pager;
        public override Guid Guid => Pager.Guid;

      public override bool DoDelete()
      {
         // Returns false when there is no pager, the user does not answer Yes, or any step throws.
         if (Pager == null)
             return false;

         if (MessageBox.Show(TextResources.GetString("deletePagerCheck"), TextResources.AddinName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
             return false;

         try
         {
            // Refresh the cells on the chance that the TotalCell might have blanked out the output cells
            _ctx.Workbook.RefreshReportFromPaging(Pager);
            foreach (var sheet in _ctx.Workbook.Worksheets)
            {
               if (sheet.Pagers.Contains(Pager))
                  sheet.Pagers.Remove(Pager);
            }
            DependencyInjection.OnUiHookEvent(this, "RefreshRequiredReports", _ctx.Workbook);
            return true;
         }
         catch
         {
            return false;
         }
      }

        public void SetObjects(TalmeVio.Model.Pager oPager)
        {
            // Setting the data context makes both data-context handlers hook the new view model
            // before the refresh.
            this.DataContext = new PagerViewModel(this._ctx, oPager);
            RefreshPager();
        }

        public event EventHandler RefreshReports;

      private void PagingChanged()
      {
        // With a TotalSizeCell the pager only refreshes itself; otherwise it writes the cells,
        // refreshes reports from the new page and raises RefreshReports with null arguments.
        if (Pager.TotalSizeCell != null)
        {
           RefreshPager();
            return;
        }
            else
            {
              OutputCells();
              _workbook.RefreshReportFromPaging(Pager);
                RefreshReports?.Invoke(this, null);
            }
      }
        public void RefreshPager()
        {
            // The Refresh command runs first, so the formula and output cells use the refreshed
            // figures.
            ViewModel.Refresh.Execute(null);
            SetRefreshFormula();
            OutputCells();
        }

        private void SetRefreshFormula()
        {
           using (var tmp = new ExcelHideUpdate(_workbookset.Application))
              _workbook.SetRefreshFormula("pager", Pager);
        }

        private void OutputCells()
        {
            // Skipped entirely when Excel cannot be updated or the pager has no output range.
            if (!_workbookset.CanUpdateExcel())
            return;

            if (Pager.HasOutputRange)
          using (ExcelSafeLocale.BeginSafeLocale())
          using (new ExcelHideUpdate(_workbookset.Application))
          {
             // Shown 1-based: CurrentPage 2 writes 3, but an empty result (TotalSize 0) writes 0,
             // not 1.
             OutputCell(Pager.PageIndexOutputRange, Pager.TotalSize.Value==0? 0: Pager.CurrentPage + 1);
             OutputCell(Pager.PageCountOutputRange, Pager.PageCount);
             OutputCell(Pager.PageSizeOutputRange, Pager.PageSize.Value);
             OutputCell(Pager.TotalSizeOutputRange, Pager.TotalSize.Value);
             OutputCell(Pager.RowIndexOutputRange, Pager.CurrentIndex + 1);
          }
        }

        private void OutputCell(TalmeVio.Model.Range range, double dbl)
        {
         // A null range means that output is not configured.
         if (range == null) return; // Nothing to do 

         // Written only when the cell doesn't already hold that exact double: a cell holding 3.0
         // stays untouched, one holding the text "3" is overwritten.
         if (!(((object)range.Value) is double && ((double)(object)range.Value) == dbl))
            (range).Value = dbl;
      }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marked handled so the Enter key goes no further.
                e.Handled = true;
                ViewModel.SubmitPage.Execute(null);
            }
        }

        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Leaving the box commits the page just as Enter does.
            ViewModel.SubmitPage.Execute(null);
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewModel.EditPage.Execute(null);
            // Focus moves into PageInput so the page can be typed at once.
            PageInput.Focus();
        }
    }
}
