/*
 * Code-behind for a slicer selection drop-down whose ViewModel is its DataContext cast to
 * SlicerSelectionViewModel.
 */
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls;

/// <summary>
/// Interaction logic for SlicerSelectionDropdown.xaml
/// </summary>
public partial class SlicerSelectionDropdown
{
    public SlicerSelectionDropdown()
    {
        InitializeComponent();
    }

    public SlicerSelectionViewModel ViewModel => (SlicerSelectionViewModel)DataContext;
}
