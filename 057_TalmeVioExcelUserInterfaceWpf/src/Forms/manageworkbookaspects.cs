/*
 * Shows the workbook aspects window and binds it to a view model built from the application
 * context and that context's workbook aspects, then forwards the IForm members to the Window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ManageWorkbookAspects.xaml
    /// </summary>
    public partial class ManageWorkbookAspects : Window, IWorkbookAspects
    {
        public ManageWorkbookAspects(ApplicationContext ctx)
        {
            InitializeComponent();

            // ctx.Workbook must be set before this window is created, because its WorkbookAspects
            // are read here for the view model.
            WindowBase.InitialiseWindow(this, new WorkbookAspectsViewModel(ctx, ctx.Workbook.WorkbookAspects));
        }

        #region IForm Members

        event EventHandler IForm.Closed
        {
            add { Closed += value; }
            remove { Closed -= value; }
        }

        void IForm.Close()
        {
            // Closing through IForm raises the Window's Closed event, which IForm subscribers
            // receive through the forwarded event above.
            base.Close();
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


        #endregion
    }
}
