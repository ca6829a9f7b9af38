/*
 * Window for editing an array of tuples. The constructor stores the application context and sets
 * up the window without a view model. One of the two SetContext overloads must then build a
 * TupleArrayViewModel, from either a report axis or a tuple array, and attach it.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for TupleArrayEditor.xaml
    /// </summary>
    public partial class TupleArrayEditor : Window, TalmeVio.ViewModel.Forms.ITupleArrayEditor
    {
        private TalmeVio.ViewModel.ApplicationContext _ctx;

        public TupleArrayEditor(TalmeVio.ViewModel.ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            WindowBase.InitialiseWindow(this, null);
        }

        public TalmeVio.ViewModel.ReportDefinition.TupleArrayViewModel ViewModel
        {
            // Yields null whenever DataContext holds anything other than a TupleArrayViewModel.
            get { return DataContext as TalmeVio.ViewModel.ReportDefinition.TupleArrayViewModel; }
        }

        public void SetContext(Data.ReportDefinition.Axis Axis)
        {
            TalmeVio.ViewModel.ReportDefinition.TupleArrayViewModel vm = new TalmeVio.ViewModel.ReportDefinition.TupleArrayViewModel(_ctx, Axis);
            WindowBase.InitialiseViewModel(this, vm);
        }
        /// <summary>
        /// Same as the axis overload, but the view model is built from an existing tuple array.
        /// </summary>
        public void SetContext(Data.ReportDefinition.TupleArray Tuples)
        {
            TalmeVio.ViewModel.ReportDefinition.TupleArrayViewModel vm = new TalmeVio.ViewModel.ReportDefinition.TupleArrayViewModel(_ctx, Tuples);
            WindowBase.InitialiseViewModel(this, vm);
        }

    }
}
