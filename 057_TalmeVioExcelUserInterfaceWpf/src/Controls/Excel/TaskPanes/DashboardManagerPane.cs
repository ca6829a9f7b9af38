using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel.TaskPanes
{
    /// <summary>
    /// The dashboard task pane of the new (WPF) interface (the add-in's NewDashboardPane), beside a dashboard sheet in
    /// design mode: the sheet's DashboardViewModel with its targets (the active one chosen here), the targets and
    /// categories editors, and its items, each hidden or shown.
    /// </summary>
    public class DashboardManagerPane : UserControl, INewDashboardManager
    {
        public DashboardManagerPane()
        {
            var panel = new StackPanel();

            var targets = new ComboBox { DisplayMemberPath = "Name" };
            targets.SetBinding(ItemsControl.ItemsSourceProperty, "Targets");
            targets.SetBinding(Selector.SelectedItemProperty, new Binding("ActiveTarget") { Mode = BindingMode.TwoWay });
            panel.Children.Add(targets);

            foreach (var (text, command) in new[] { ("Edit Targets", "EditTargets"), ("Edit Categories", "EditCategories"), ("Show All", "ShowAllItems"), ("Hide All", "HideAllItems") })
            {
                var button = new Button { Content = text };
                button.SetBinding(ButtonBase.CommandProperty, command);
                panel.Children.Add(button);
            }

            panel.Children.Add(new TextBlock { Text = "Hidden items" });
            var item = new FrameworkElementFactory(typeof(CheckBox));
            item.SetBinding(ContentControl.ContentProperty, new Binding("Caption"));
            item.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsHidden"));
            var items = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = item } };
            items.SetBinding(ItemsControl.ItemsSourceProperty, "Items");
            panel.Children.Add(items);

            Content = new ScrollViewer { Content = panel };
        }

        public void SetViewModel(DashboardViewModel vm)
        {
            DataContext = vm;
        }

        public bool IsHorizontal { internal get; set; }

        // The pane's controls are bound to the view model and follow it without a refresh.
        public void Refresh(Workbook book)
        {
        }

        // The dashboard's data containers are on the sheet, not in the pane.
        public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer => default;

        public void Clear()
        {
            DataContext = null;
        }

        public void Dispose()
        {
        }
    }
}
