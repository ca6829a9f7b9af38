/*
 * Hosts a small-multiple chart inside a dashboard item. It uses either a Windows Forms chart
 * resolved from the service provider or a WPF NewSmallmultipleView, chosen by the chart model's
 * UseNewSmallMultiples flag. Each control is created lazily on first access and wired to deletion
 * and change events. UpdateSMCControls reveals the right one whenever the data context or chart
 * type changes. Size changes are pushed to the chart model in points. In design mode, a bitmap
 * snapshot exposed as ChartImage and refreshed through PropertyChanged replaces the hosted
 * control, and a header row is shown.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Excel.UserInterface.Wpf.Convertors;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
/// <summary>
/// Interaction logic for SmallMultipleView.xaml
/// </summary>
public partial class SmallMultipleView : UserControl, INotifyPropertyChanged, IDisposable
{
public SmallMultipleView()
{
this.InitializeComponent();
this.DataContextChanged += this.SmallMultipleView_DataContextChanged;
}
public static readonly DependencyProperty DesignModeProperty = DependencyProperty.Register("DesignMode", typeof(bool), typeof(SmallMultipleView), new PropertyMetadata(false, OnDesignModeChanged));
/// <summary>
/// A dependency property as the backing store for DesignMode.
/// </summary>
/// <value>Set to true when Design Mode is active.</value>
public bool DesignMode
{
get
{
return (bool)this.GetValue(DesignModeProperty);
}
set
{
this.SetValue(DesignModeProperty, value);
}
}
private static void OnDesignModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
{
SmallMultipleView menuView = sender as SmallMultipleView;
if (menuView != null)
{
menuView.ToggleDesignMode();
}
}
/// <summary>
/// This event is fired when the chart is deleted
/// </summary>
public event EventHandler Deleted;
private void OnDeleted()
{
EventHandler handler = Deleted;
if (handler != null)
{
handler(this, new EventArgs());
}
}
/// <summary>
/// The image source that represents the current SMC
/// </summary>
public ImageSource ChartImage
{
get
{
// Only the Windows Forms chart provides a snapshot; its bitmap is disposed after conversion to a
// WPF image.
if (this.IsOldSMC && this.OldSmc != null && this.DesignMode)
{
using (var image = ((IViewportControl)this.OldSmc).GetBitmap())
{
return new Imagesource().Convert(image, typeof(ImageSource), null, System.Globalization.CultureInfo.CurrentCulture) as ImageSource;
}
}
return null;
}
}
public event PropertyChangedEventHandler PropertyChanged;
internal void OnPropertyChanged(string property)
{
PropertyChangedEventHandler handler = this.PropertyChanged;
if (handler != null)
{
handler(this, new PropertyChangedEventArgs(property));
}
}
/// <summary>
/// If the size of the user control changes, adjust the size of the chart.
/// </summary>
/// <param name="sender">The sender.</param>
/// <param name="e">The <see cref="System.Windows.SizeChangedEventArgs"/> instance containing the event data.</param>
private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
{
if (this.ViewModel != null)
{
// Converts device-independent units to points before storing them on the chart model.
this.ViewModel.SmallMultipleChart.Width = (float)UserControlExtension.DUIToPoints(e.NewSize.Width);
this.ViewModel.SmallMultipleChart.Height = (float)UserControlExtension.DUIToPoints(e.NewSize.Height);
if (this.IsOldSMC)
{
this.OldSmc.RedrawChart(EventArgs.Empty);
}
}
// Raised even without a view model, so a design-mode snapshot binding re-reads the image.
this.OnPropertyChanged("ChartImage");
}
private ISmallMultipleChart _oldsmc = null;
private ISmallMultipleChart OldSmc
{
get
{
if (this._oldsmc == null)
{
// Created on first read, and its Windows Forms control becomes the child of hostControl, so
// reading this property also puts the chart on screen.
this._oldsmc = ServiceProvider.Current.GetInstance<ISmallMultipleChart>();
this._oldsmc.Deleted += this._smc_Deleted;
this._oldsmc.DataChanged += this._smc_DataChanged;
this._oldsmc.IsDashboardItem = true;
((ISmallMultipleChartEvents)this._oldsmc).ChartChanged += this._smc_ChartChanged;
((ISmallMultipleChartEvents)this._oldsmc).ChartControlTypeChanged += this.OnChartControlTypeChanged;
this.hostControl.Child = this._oldsmc as System.Windows.Forms.Control;
}
return this._oldsmc;
}
}
private bool _inChartChanged = false;
private void _smc_ChartChanged(object sender, EventArgs e)
{
// The flag blocks a nested ChartChanged raised while OnEdited runs; changes are ignored while
// design items are hidden.
if (this._inChartChanged || this.ViewModel.HideDesignItems == true)
{
return;
}
this._inChartChanged = true;
this.ViewModel.OnEdited();
this._inChartChanged = false;
}
private NewSmallmultipleView _smc = null;
private NewSmallmultipleView NewSmc
{
get
{
if (this._smc == null)
{
this._smc = new NewSmallmultipleView();
this._smc.ChartControlTypeChanged += this.OnChartControlTypeChanged;
this._smc.Deleted += this._smc_Deleted;
this._smc.ChartChanged += this._smc_ChartChanged;
// Added to row 1 of the main grid on first use.
this._mainGrid.Children.Add(this._smc);
Grid.SetRow(this._smc, 1);
}
return this._smc;
}
}
private void _smc_DataChanged(object sender, EventArgs e)
{
if (this.DesignMode)
{
this.OnPropertyChanged("ChartImage");
}
}
private void _smc_Deleted(object sender, EventArgs e)
{
this.OnDeleted();
}
private SmallMultipleViewModel ViewModel
{
get
{
return this.DataContext as SmallMultipleViewModel;
}
}
private void SmallMultipleView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
{
SmallMultipleViewModel oldChartControl = e.OldValue as SmallMultipleViewModel;
if (oldChartControl != null)
{
// Detaches from the previous view model so it no longer drives this control.
oldChartControl.PropertyChanged -= this.ViewModel_PropertyChanged;
}
if ((this.ViewModel != null))
{
this.UpdateSMCControls();
this.ViewModel.PropertyChanged += this.ViewModel_PropertyChanged;
}
}
private void UpdateSMCControls()
{
if (this.IsOldSMC)
{
this.OldSmc.SetObjects(this.ViewModel.Workbook, this.ViewModel.Workbook.ActiveWorksheet, this.ViewModel.SmallMultipleChart);
// Checks the field so the new control is not created just to be hidden.
if(this._smc != null)
this.NewSmc.Visibility = Visibility.Collapsed;
this._oldSmcGrid.Visibility = Visibility.Visible;
// Reports the control now visible to DashboardItemView.
DashboardItemView.OnNewDashboardControl(this.OldSmc);
}
else
{
this.NewSmc.SetViewModel(this.ViewModel);
this.NewSmc.Visibility = Visibility.Visible;
this._oldSmcGrid.Visibility = Visibility.Collapsed;
DashboardItemView.OnNewDashboardControl(this.NewSmc);
}
}
private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
{
if (e.PropertyName == "HideDesignItems")
{
// Reading OldSmc creates the Windows Forms chart if it does not exist yet.
this.OldSmc.HideDesignItems = this.ViewModel.HideDesignItems;
}
}
private void ToggleDesignMode()
{
if (this.DesignMode)
{
this.smcImage.Visibility = Visibility.Visible;
// Hidden rather than collapsed, so the hosted control keeps its layout space under the snapshot.
this.hostControl.Visibility = Visibility.Hidden;
this.OnPropertyChanged("ChartImage");
this.SetDesignHeader(true);
}
else
{
this.smcImage.Visibility = Visibility.Hidden;
this.hostControl.Visibility = Visibility.Visible;
this.SetDesignHeader(false);
}
}
private void SetDesignHeader(bool visible)
{
if (visible)
{
this._designHeader.Height = new GridLength(20);
}
else
{
this._designHeader.Height = new GridLength(0);
}
}
private void smcImage_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
{
if (this.IsOldSMC && this.OldSmc != null && this.DesignMode)
{
this.OldSmc.ShowPopupMenu();
}
}
private void OnChartControlTypeChanged(object sender, EventArgs e)
{
this.UpdateSMCControls();
}
private bool IsOldSMC
{
get
{
// Comparing to false makes a missing view model or chart count as the new chart type.
return this.ViewModel?.SmallMultipleChart?.UseNewSmallMultiples == false;
}
}
#region IDisposable
private bool _disposed = false;
public void Dispose()
{
// Call the protected Dispose method
if (!_disposed)
{
// true indicates managed objects should be disposed
this.Dispose(true);
// Take this object off the finalization queue and prevent finalizing code for this object from executing a second time.
GC.SuppressFinalize(this);
// Indicate the object has been disposed.
this._disposed = true;
}
}
// Use C# destructor syntax for finalization code.
~SmallMultipleView()
{
this.Dispose(false);
}
/// <summary>
/// Disposes only the new WPF chart, if it was created, and swallows any exception from doing so.
/// </summary>
protected virtual void Dispose(bool disposing)
{
try
{
NewSmallmultipleView newSMC = null;
if (TryGetNewSmc(out newSMC))
{
newSMC.Dispose();
}
}
catch
{
}
}
private bool TryGetNewSmc(out NewSmallmultipleView newSmc)
{
// Reads the field rather than NewSmc, so disposing never creates the control.
newSmc = this._smc;
return newSmc != null;
}
#endregion IDisposable
}
}
