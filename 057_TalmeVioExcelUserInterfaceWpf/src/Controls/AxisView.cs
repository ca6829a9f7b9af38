using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    /// <summary>
    /// The view of one report axis: the axis' hierarchies, listed from its AxisViewModel, with the
    /// selected one kept in the view model's SelectedItem.
    /// </summary>
    public class AxisView : UserControl
    {
        public AxisView()
        {
            var list = new ListBox { DisplayMemberPath = "Caption" };
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(AxisViewModel.Children)));
            list.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(AxisViewModel.SelectedItem)) { Mode = BindingMode.TwoWay });
            Content = list;
        }

        public AxisViewModel ViewModel
        {
            get => DataContext as AxisViewModel;
            set => DataContext = value;
        }
    }
}
