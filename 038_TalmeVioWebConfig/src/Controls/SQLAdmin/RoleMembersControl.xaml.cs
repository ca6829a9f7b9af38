/*
 * Shows a list of role members in a WPF ListBox. SetupMembers wraps each string pair in a
 * RoleMemberViewModel and binds the collection. Selection changes and double-clicks are forwarded
 * as events carrying the original event args.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace TalmeVio.Web.Config.Controls.SQLAdmin
{
    /// <summary>
    /// Interaction logic for RoleMembersControl.xaml
    /// </summary>
    public partial class RoleMembersControl : UserControl
    {
        public RoleMembersControl()
        {
            InitializeComponent();
        }

        public event EventHandler? SelectionChanged;
        public event EventHandler? DoubleClick;

        ObservableCollection<RoleMemberViewModel>? _members;
        public void SetupMembers(List<Tuple<string, string>> mems)
        {
            _members = new ObservableCollection<RoleMemberViewModel>(mems.Select(m => new RoleMemberViewModel(m.Item1, m.Item2)));
            listBox.ItemsSource = _members;
        }

        public int SelectedIndex => listBox.SelectedIndex;
        /// <summary>
        /// Returns null when nothing is selected (index -1) or the index is past the end of the
        /// items. SelectedSid yields that member's Name, or null.
        /// </summary>
        public RoleMemberViewModel? SelectedRoleMember => (SelectedIndex >= 0 && listBox.Items.Count > SelectedIndex) ? listBox.Items[SelectedIndex] as RoleMemberViewModel : null;
        public string? SelectedSid => SelectedRoleMember?.Name;

        private void listBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            SelectionChanged?.Invoke(this, e);
        }

        private void listBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DoubleClick?.Invoke(this, e);
        }
    }
}
