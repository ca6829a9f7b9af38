/*
 * Hosts the interactive editor, whose data context is a new view model created in the constructor.
 * The add-workbooks handler lets the user pick several files and passes each one to the view
 * model, showing any load exception in a message box.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalmeVio.BulkConnectionEditor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainWindowViewModel();
        }

        /// <summary>
        /// This yields null if DataContext is ever replaced by an object of another type.
        /// </summary>
        private MainWindowViewModel MainWindowViewModel
        {
            get
            {
                return DataContext as MainWindowViewModel;
            }
        }
        private void AddWorkbooks(object sender, RoutedEventArgs e)
        {
            try
            {
                var ofd = new OpenFileDialog { Filter = "Excel Files|*.xl*|All Files|*.*", Multiselect = true, Title = "Select Workbooks" };
                if (ofd.ShowDialog() == true)
                {
                    foreach (var file in ofd.FileNames)
                    {
                        // A failed add with a null exception shows nothing, and the remaining
                        // selected files are still tried.
                        if (!MainWindowViewModel.AddWorkbook(file, out var ex))
                        {
                            if (ex != null)
                            {
                                MessageBox.Show(ex.ToString(), "Error Loading File");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception thrown by the dialog or by AddWorkbook itself ends the loop, so the
                // files after it are not added.
                MessageBox.Show(ex.ToString(), "Error");
            }
        }
    }
}
