using System.ComponentModel;
using System.Windows.Controls;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// The workbook slicers pane: the workbook's slicers under an Add button. Add is passed to Core through the static
    /// SlicerAdd, which asks for the new slicer's source and adds it to the workbook.
    /// </summary>
    public class WorkbookSlicersView : UserControl
    {
        public static event CancelEventHandler SlicerAdd;

        public WorkbookSlicersView(WorkbookSlicersViewModel viewModel)
        {
            DataContext = viewModel;
            viewModel.SlicerAdd += (s, e) => SlicerAdd?.Invoke(this, new CancelEventArgs());
            var add = new Button { Content = "Add", Command = viewModel.AddSlicer };
            var panel = new DockPanel();
            DockPanel.SetDock(add, Dock.Top);
            panel.Children.Add(add);
            panel.Children.Add(new ItemsControl { ItemsSource = viewModel.Slicers });
            Content = panel;
        }
    }
}
