namespace TalmeVio.Excel.UserInterface.Wpf.Forms {
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using TalmeVio.ViewModel;
  using TalmeVio.ViewModel.Forms;

  /// <summary>Interaction logic for WorkbookItemPicker.xaml</summary>
  public partial class WorkbookItemPicker : Window, IWorkbookItemPicker {

    /// <inheritdoc />
    public WorkbookItemPicker(ApplicationContext ctx) {
      // The view model is bound at construction, so FilterItems and SelectedItem can be used
      // straight away.
      this.InitializeComponent();
        this.InitialiseWindow(new WorkbookItemPickerViewModel(ctx, ctx.Workbook));
    }

    /// <summary>Filter the contents shown in the picker</summary>
    /// <param name="includeItem">Return `true` to show the item, `false` to hide it</param>
    public void FilterItems(Func<object, bool> includeItem) => this.ViewModel.Refresh(includeItem);

    /// <summary>Gets the selected item</summary>
    public ListItemViewModelBase SelectedItem {
      get => this.ViewModel.SelectedItem;
    }

    /// <summary>
    /// Null if the data context has been replaced by something other than this view model type.
    /// </summary>
    private WorkbookItemPickerViewModel ViewModel {
      get => this.DataContext as WorkbookItemPickerViewModel;
    }

    private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
      if (sender is TreeView treeView) {
        // Nodes that are not ListItemViewModelBase leave the selection as null.
        this.ViewModel.SelectedItem = treeView.SelectedItem as ListItemViewModelBase;
      }
    }
  }
}
