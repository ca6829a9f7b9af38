/*
 * Hosts a variable's selection UI. It forwards the current VariableViewModel's SelectionChanged as
 * its own event, moving the subscription whenever the DataContext changes, and commits slicer
 * picks when the slicer view loses focus.
 */
using System;
using System.Windows;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls;

/// <summary>
/// Interaction logic for VariableSelection.xaml
/// </summary>
public partial class VariableSelection
{
    public VariableSelection()
    {
        InitializeComponent();

        DataContextChanged += VariableSelection_DataContextChanged;
    }

    public VariableViewModel ViewModel => DataContext as VariableViewModel;

    /// <summary>
    /// Unsubscribing the old view model first stops a replaced view model from still raising this
    /// control's event.
    /// </summary>
    private void VariableSelection_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is VariableViewModel oldVm)
        {
            oldVm.SelectionChanged -= Vm_SelectionChanged;
        }

        if (e.NewValue is VariableViewModel newVm)
        {
            newVm.SelectionChanged += Vm_SelectionChanged;
        }
    }

    private void Vm_SelectionChanged(object sender, EventArgs e)
    {
        // The view model stays the sender; it is not replaced by this control.
        SelectionChanged?.Invoke(sender, e);
    }

    public event EventHandler SelectionChanged;

    private void DimensionSlicerView_LostFocus(object sender, RoutedEventArgs e)
    {
        // ViewModel is null when the DataContext is not a VariableViewModel, and then nothing is
        // accepted.
        ViewModel?.AcceptSlicerPicks();
    }
}
