/*
 * Lets the user choose an image from a file, the clipboard or a list, and exposes it as the
 * bindable SelectedImage property. The control keeps its own ImagePickerViewModel as the data
 * context of an inner element. SelectedImage is mirrored both ways between that view model and the
 * dependency property, and the equality check in OnSelectedImageChanged stops the round trip from
 * repeating.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalmeVio.ViewModel;
namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
/// <summary>
/// Interaction logic for ImagePickerDropdown.xaml
/// </summary>
public partial class ImagePickerDropdown: MaterialControl
{
/// <summary>
/// Binds two-way by default and updates on each change, so a plain XAML binding writes each pick
/// back to its source.
/// </summary>
public static readonly DependencyProperty SelectedImageProperty = DependencyProperty.Register("SelectedImage", typeof(ImageSource), typeof(ImagePickerDropdown), new FrameworkPropertyMetadata(null, OnSelectedImageChanged) { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged});
public ImagePickerViewModel ViewModel { get; private set;}
public ImagePickerDropdown()
{
this.InitializeComponent();
this.ViewModel = new ImagePickerViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>());
this.ViewModel.PropertyChanged += this.ViewModel_PropertyChanged;
this.DatacontextTarget.DataContext = this.ViewModel;
// Paste is enabled only while the clipboard holds an image.
this.Paste = new RelayCommand(_ => { this.OnPaste(); }, _ => { return Clipboard.ContainsImage(); });
this.Open = new RelayCommand(_ => { this.OnOpen(); });
}
private void OnOpen()
{
var openFileDialog = new OpenFileDialog();
if (openFileDialog.ShowDialog() == true)
{
this.ViewModel.SelectedImage = new BitmapImage(new System.Uri(openFileDialog.FileName));
// The full file path doubles as the display name.
this.ViewModel.SelectedName = openFileDialog.FileName;
}
}
private void OnPaste()
{
if (Clipboard.ContainsImage())
{
this.ViewModel.SelectedImage = Clipboard.GetImage();
this.ViewModel.SelectedName = "{Clipboard}";
}
}
private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
{
if (e.PropertyName == "SelectedImage")
{
this.SelectedImage = this.ViewModel.SelectedImage;
}
}
public ImageSource SelectedImage
{
get
{
return (ImageSource)GetValue(SelectedImageProperty);
}
set
{
SetValue(SelectedImageProperty, value);
}
}
private static void OnSelectedImageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
{
ImagePickerDropdown picker = sender as ImagePickerDropdown;
if (picker != null && picker.ViewModel != null)
{
ImageSource selectedImage = e.NewValue as ImageSource;
// A value set from ViewModel_PropertyChanged is already equal here, so the view model is not
// written again.
if (picker.ViewModel.SelectedImage != selectedImage)
{
picker.ViewModel.SelectedImage = selectedImage;
}
}
}
#region Commands
public ICommand Open { get; set; }
public ICommand Paste { get; set; }
#endregion Commands
private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
ListView list = sender as ListView;
if (list != null)
{
// The name is built from the search text and the list position, for example "cats 3"; with nothing
// selected the index is -1.
this.ViewModel.SelectedName = this.ViewModel.SearchText + " " + list.SelectedIndex.ToString();
}
}
}
}
