/*
 * A WPF window for editing a date-time alias generator, backed by a
 * DateTimeAliasGeneratorViewModel held in DataContext. Setting Generator builds a new view model
 * from the stored context and installs it. Reading Generator casts that view model's generator
 * back. The IForm members pass straight to the Window's own Close, Hide, Show, ShowDialog and
 * Closed event.
 */
using System.Windows;
using TalmeVio.Data.Alias;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Alias;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for AliasDateTimeEditor.xaml
    /// </summary>
    public partial class AliasDateTimeEditor : Window, IAliasDateTimeEditor
    {
        private readonly ApplicationContext _ctx;

        public AliasDateTimeEditor(ApplicationContext ctx)
        {
            InitializeComponent();

            _ctx = ctx;

            // ViewModel is read before any Generator assignment, so this passes whatever
            // DataContext holds right after InitializeComponent.
            this.InitialiseWindow(ViewModel);
        }

        public DateTimeAliasGenerator Generator
        {
            get { return (DateTimeAliasGenerator)ViewModel.Generator; }
            set
            {
                DateTimeAliasGeneratorViewModel model = new DateTimeAliasGeneratorViewModel(_ctx);
                model.Generator = value;
                this.InitialiseViewModel(model);
            }
        }

        public DateTimeAliasGeneratorViewModel ViewModel
        {
            get { return DataContext as DateTimeAliasGeneratorViewModel; }
        }

        event System.EventHandler IForm.Closed
        {
            add { Closed += value; }
            remove { Closed -= value; }
        }

        void IForm.Close()
        {
            Close();
        }

        void IForm.Hide()
        {
            Hide();
        }

        void IForm.Show()
        {
            Show();
        }

        bool? IForm.ShowDialog()
        {
            return ShowDialog();
        }
    }
}
