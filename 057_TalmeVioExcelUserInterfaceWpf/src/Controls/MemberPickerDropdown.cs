using System;
using System.Windows.Controls;
using System.Windows.Data;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    /// <summary>
    /// A drop-down of a hierarchy's members over a MemberPickerViewModel (its DataContext): picking one selects it in
    /// the view model and raises MemberSelected.
    /// </summary>
    public class MemberPickerDropdown : UserControl
    {
        public MemberPickerDropdown()
        {
            var list = new ComboBox { DisplayMemberPath = nameof(OlapNodeViewModel.Caption) };
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MemberPickerViewModel.Items)));
            list.SetBinding(ComboBox.IsDropDownOpenProperty, new Binding(nameof(MemberPickerViewModel.IsDropdownOpen)) { Mode = BindingMode.TwoWay });
            list.SelectionChanged += (s, e) =>
            {
                if (DataContext is MemberPickerViewModel vm && list.SelectedItem is OlapNodeViewModel node && vm.MemberSelected(node))
                    MemberSelected?.Invoke(this, EventArgs.Empty);
            };
            Content = list;
        }

        public event EventHandler MemberSelected;
    }
}
