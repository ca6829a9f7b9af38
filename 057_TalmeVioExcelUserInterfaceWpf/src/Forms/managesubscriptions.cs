/*
 * Shows the subscription management window, builds its view model from the application context at
 * construction, and exposes the window through IForm by forwarding each IForm member to the
 * matching Window member.
 */
using System;
using System.Security.Authentication.ExtendedProtection;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ManageSubscriptions.xaml
    /// </summary>
    public partial class ManageSubscriptions : Window, IManageSubscriptions
    {
        public ManageSubscriptions(ViewModel.ApplicationContext ctx)
        {
            InitializeComponent();

            WindowBase.InitialiseWindow(this, new ManageSubscriptionsViewModel(ctx));
        }

        #region IForm Members

        /// <summary>
        /// Handlers added through IForm are attached to the Window's own Closed event, so they run
        /// whenever the window closes, not only after IForm.Close.
        /// </summary>
        event EventHandler IForm.Closed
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


        #endregion
    }
}
