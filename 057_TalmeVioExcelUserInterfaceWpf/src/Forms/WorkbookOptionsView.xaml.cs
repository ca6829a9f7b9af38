using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Wpf.Controls;
using TalmeVio.Core;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for WorkbookOptionsView.xaml
    /// </summary>
    public partial class WorkbookOptionsView : Window, IWorkbookOptions
    {
        private ApplicationContext _ctx;
        
        public WorkbookOptionsView(ApplicationContext ctx, WorkbookSet wbs)
        {
            this.InitializeComponent();
            
            _ctx = ctx;
            _wbs = wbs;
            
            // The handler is attached before InitialiseWindow so it also runs for the first data
            // context.
            this.DataContextChanged += WorkbookOptionsView_DataContextChanged;

            this.InitialiseWindow(new WorkbookOptionsViewModel(ctx, ctx.Workbook));
        }

        /// <summary>
        /// The password box is filled from the view model here, and the reset event moves from the
        /// old view model to the new one so only one view model raises it.
        /// </summary>
        private void WorkbookOptionsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.ViewModel !=null)
            {
                _sheetPassword.Password = this.ViewModel.SheetPassword;
            }

            if (e.OldValue is WorkbookOptionsViewModel oldVm)
            {
                oldVm.ResetFormatSheetRequested -= Vm_ResetFormatSheetRequested;
            }

            if (e.NewValue is WorkbookOptionsViewModel newVm)
            {
                newVm.ResetFormatSheetRequested += Vm_ResetFormatSheetRequested;
            }
        }

        /// <summary>
        /// A sheet that already uses V9 formatting is only reset after the user confirms. Otherwise
        /// the user is offered an upgrade; if they decline, the sheet is updated in its current
        /// format without a further prompt.
        /// </summary>
        private void Vm_ResetFormatSheetRequested(object sender, EventArgs e)
        {
            TalmeVio.Model.Workbook workbook = this.ViewModel.Workbook;

            if (workbook.GridFormats.IsV9Formatting)
            {
                if (FormExtensions.MessageBox(TextResources.GetString("ResetFormatSheetPrompt"), null, true) == true)
                {
                    _wbs.UpdateFormatSheet((TalmeVio.Excel.Model.Workbook)workbook, null);
                    // Formats are reloaded after each sheet change so the workbook reflects the
                    // rewritten sheet.
                    workbook.UpdateFormats();
                }
            }
            else if (FormExtensions.MessageBox(TextResources.GetString("UpgradeFormatSheetPrompt"), null, true) == true)
            {
                _wbs.UpgradeFormatSheet((TalmeVio.Excel.Model.Workbook)workbook);
                workbook.UpdateFormats();
            }
            else
            {
                _wbs.UpdateFormatSheet((TalmeVio.Excel.Model.Workbook)workbook, null);
                workbook.UpdateFormats();
            }
        }

        public WorkbookOptionsViewModel ViewModel
        {
            get { return DataContext as WorkbookOptionsViewModel; }
        }

        /// <summary>
        /// The password is copied by hand on every change, as it is set from code in the data
        /// context handler rather than bound.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel != null)
            {
                this.ViewModel.SheetPassword = _sheetPassword.Password;
            }
        }

        private void ExternalSourcePath_DropDownOpened(object sender, EventArgs e)
        {
            // Always refresh the path options
            (((ComboBox)sender).DataContext as ExternalSourceViewModel)?.UpdatePathOptions();
        }

        /// <summary>
        /// Async void is needed to match the event handler signature, so exceptions from
        /// UpdateSheets are not returned to the caller.
        /// </summary>
        private async void Worksheets_PreviewDropdownOpening(object sender, EventArgs e)
        {
            // Always refresh the sheet options.
            await (((CustomDropdown)sender).DataContext as ExternalSourceViewModel)?.UpdateSheets();
        }

        /// <summary>
        /// This handler runs for every left-button release in the template list.
        /// </summary>
        private void MultisheetTemaplate_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Don't open the help page for the user ticking a checkbox in the template list.
            if (e.OriginalSource is CheckBox)
            {
                return;
            }

            // Open template documentation
            Process.Start("https://help.example/multisheet-templates-in-xl-reporting-beda75cd-1292-43bc-86f5-d9bb31d9fb85");
        }
    }
}
