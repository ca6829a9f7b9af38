/*
 * Window for the about box. Callers construct it, then call SetContext, which wraps licence,
 * evaluation, white-label and Excel details in a view model the XAML binds to.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	public partial class AboutBoxView : Window, IAboutBox
	{
        public AboutBoxView()
		{
			InitializeComponent();
            WindowBase.SetIcon(this, false);
		}

        public void SetContext(bool IsValid, bool IsEval, bool IsWhiteLabel, string WhiteLabelType, Dictionary<string, string> licenseDetails, List<Tuple<string, string>> excelDetails)
        {
            // Each call replaces the whole view model rather than updating the existing one.
            DataContext = new AboutBoxViewModel(IsValid, IsEval, IsWhiteLabel, WhiteLabelType, licenseDetails, excelDetails);
        }


		public AboutBoxViewModel ViewModel
		{
			// Yields null whenever DataContext holds anything but an AboutBoxViewModel.
			get { return this.DataContext as AboutBoxViewModel; }
		}
	}
}
