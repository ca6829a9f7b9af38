using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using TalmeVio.ViewModel;
using TalmeVio.Excel.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for WritebackSpreadEditor.xaml
    /// </summary>
    public partial class WritebackSpreadEditor : Window, IWritebackSpreadEditor
    {
        private ApplicationContext _ctx;

        /// <summary>
        /// No view model is bound until SetContext is called; ViewModel, Spread and
        /// RefreshNumbersOnly need it first.
        /// </summary>
        public WritebackSpreadEditor(ApplicationContext ctx, WorkbookSet wbs)
        {
            this.InitializeComponent();

            _ctx = ctx;
            _wbs = wbs;

            this.InitialiseWindow(null);
        }

        public void SetContext(TalmeVio.Data.Connection conn, IEnumerable<string> slice, bool hasCellsetContext, double initialValue)
        {
            this.InitialiseViewModel(new WritebackSpreadViewModel(_ctx, conn, slice, hasCellsetContext));
            // The initial value is set after the view model is bound, because the view model
            // constructor does not take it.
            this.ViewModel.Value = initialValue;
        }

        public WritebackSpreadViewModel ViewModel
        {
            get { return DataContext as WritebackSpreadViewModel; }
        }

        /// <summary>
        /// Read after the dialog closes to get the spread the user chose.
        /// </summary>
        public Data.AnalysisServices.SpreadInstruction Spread
        {
            get { return ViewModel.Spread; }
        }

        public bool RefreshNumbersOnly
        {
            get { return ViewModel.RefreshNumbersOnly; }
        }
    }
}
