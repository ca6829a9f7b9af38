/*
 * Wraps a Pager model for a paging bar. Commands move Pager.CurrentPage, and each move ends in
 * OnPagingChanged, which raises PagingChanged for listeners and re-notifies the button states. The
 * page number is shown 1-based while CurrentPage is 0-based. Text typed into Page only sets
 * CurrentPage, and the SubmitPage command then announces the change. OnRefresh re-reads the slicer
 * format and re-notifies every bound property after the model changes.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
    public class PagerViewModel : ResizeableControlViewModel
    {
        public PagerViewModel(ApplicationContext ctx, Pager pager) : base(ctx)
        {
            Pager = pager;

            // Each command ignores its parameter. The navigation commands change CurrentPage
            // before calling OnPagingChanged.
            Refresh = new RelayCommand(_ => {OnRefresh();});
            Next = new RelayCommand(_ => { OnNext(); });
            Previous = new RelayCommand(_ => { OnPrevious(); });
            First = new RelayCommand(_ => { OnFirst(); });
            Last = new RelayCommand(_ => { OnLast(); });

            // SubmitPage commits a page typed into Page. The setter has already moved CurrentPage,
            // so only the notification and leaving edit mode remain.
            SubmitPage = new RelayCommand(_ => { OnPagingChanged(); });
            EditPage = new RelayCommand(_ => { OnEditPage(); });
        }

        public Pager Pager { get; private set; }

        public event EventHandler EditRequested;
        public event EventHandler PagingChanged;

        internal override void OnEdit()
        {
            EditRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// PagingChanged is raised before the button states are re-read and edit mode ends.
        /// </summary>
        private void OnPagingChanged()
        {
            PagingChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged("NextEnabled");
            OnPropertyChanged("PreviousEnabled");
            IsEditingPage = false;
            OnPropertyChanged("IsEditingPage");
        }

        private void OnEditPage()
        {
            IsEditingPage = true;
            OnPropertyChanged("IsEditingPage");
        }

        public bool Enabled => Pager.Enabled;

        public string Count => 
                string.Format(Resources.TextResources.GetString("nResultsFormat"),Pager.TotalSize.Value == 0 ? "0" :  Pager.TotalSize.Value.ToString());

        public string Page
        {
            // Shows CurrentPage 1-based, so CurrentPage 2 gives "3". With no results it shows "0"
            // rather than "1".
            get => Pager.TotalSize.Value != 0 ? (Pager.CurrentPage + 1).ToString() : "0"; 
            set
            {
                if (int.TryParse(value, out int iPage))
                {
                    // Input that is not a number, zero, negative or above the bound is ignored and
                    // the page stays put. The bound is PageCount, the number of pages.
                    if (iPage > 0 && iPage <= Pager.PageCount)
                        Pager.CurrentPage = iPage - 1;
                }
            }
        }

        /// <summary>
        /// Hides the page text while a page number is being typed.
        /// </summary>
        public bool ShowPage => Enabled && !IsEditingPage;

        /// <summary>
        /// With PageCount 5 this gives "/5", shown after the page number.
        /// </summary>
        public string TotalPages => "/" + Pager.PageCount.ToString();

        /// <summary>
        /// This auto-property raises no notification of its own, so every writer raises
        /// IsEditingPage by hand. ShowPage is derived from it.
        /// </summary>
        public bool IsEditingPage { get; set; }

        /// <summary>
        /// UpdateFormats runs first so the slicer highlight is read from current formats.
        /// SlicerFormat must be set before ItemStyle is raised, because ItemStyle reads it. Until
        /// the first refresh, SlicerFormat and therefore ItemStyle are null.
        /// </summary>
        private void OnRefresh()
        {
            Workbook.UpdateFormats();
            SlicerFormat = Workbook.GridFormats.GetDimensionSlicerHighlight(Pager?.Name);
            OnPropertyChanged("ItemStyle");
            OnPropertyChanged("Count");
            OnPropertyChanged("Page");
            OnPropertyChanged("TotalPages");
            OnPropertyChanged("NextEnabled");
            OnPropertyChanged("PreviousEnabled");
            OnPropertyChanged("ShowTextBox");
            OnPropertyChanged("GridColumn0Width");
            OnPropertyChanged("GridColumn1Width");
            IsEditingPage = false;
            OnPropertyChanged("IsEditingPage");
            OnPropertyChanged("Enabled");
            OnPropertyChanged("ShowPage");
        }

        public System.Windows.Input.ICommand EditPage { get; set; }
        public System.Windows.Input.ICommand SubmitPage { get; set; }
        public System.Windows.Input.ICommand Refresh { get; set; }
        public System.Windows.Input.ICommand Next { get; set; }
        public System.Windows.Input.ICommand Previous { get; set; }
        public System.Windows.Input.ICommand First { get; set; }
        public System.Windows.Input.ICommand Last { get; set; }

        private void OnNext()
        {
            Pager.CurrentPage++;
            OnPagingChanged();
        }

        private void OnPrevious()
        {
            Pager.CurrentPage--;
            OnPagingChanged();
        }

        private void OnFirst()
        {
            Pager.CurrentPage = 0;
            OnPagingChanged();
        }

        private void OnLast()
        {
            // With PageCount 5 the last page index is 4.
            Pager.CurrentPage = Pager.PageCount - 1;
            OnPagingChanged();
        }

        /// <summary>
        /// Both values are false when the pager is disabled. With PageCount 5, Next is enabled for
        /// CurrentPage 0 to 3 and Previous for 1 to 4.
        /// </summary>
        public bool NextEnabled => Enabled ? Pager.CurrentPage < Pager.PageCount -1 : false;
        public bool PreviousEnabled =>  Enabled ? Pager.CurrentPage >  0 : false;

        private DimensionSlicerHighlight SlicerFormat { get; set; }

        public CellFormat ItemStyle => SlicerFormat?.ItemFormat;

        public bool ShowTextBox => Pager.TextboxVisible;

        /// <summary>
        /// When the text box is visible, column 0 takes the free space and column 1 sizes to its
        /// content. When it is hidden, column 0 collapses to zero width and column 1 takes all the
        /// free space.
        /// </summary>
        public System.Windows.GridLength GridColumn0Width
        {
            get
            {
                if (ShowTextBox)
                    return new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                else
                    return new System.Windows.GridLength(0);
            }
        }

        public System.Windows.GridLength GridColumn1Width
        {
            get
            {
                if (ShowTextBox)
                    return new System.Windows.GridLength(1, System.Windows.GridUnitType.Auto);
                else
                    return new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
            }
        }
    }
}
