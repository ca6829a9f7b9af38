/*
 * Presents a colour picker window, passing a new ColourPickerFormViewModel to the WindowBase
 * helper in the constructor; SelectedColour is a thin bridge to that view model's nullable colour.
 */
using System.Windows;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using static TalmeVio.Excel.UserInterface.Wpf.WindowBase;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ColourPickerWithModes.xaml
    /// </summary>
    public partial class ColourPickerWithModes : Window, IColourPickerWithModes
    {
        public ColourPickerWithModes(ApplicationContext ctx)
        {
            InitializeComponent();
            this.InitialiseWindow(new ColourPickerFormViewModel(ctx));
        }

        public System.Drawing.Color SelectedColour
        {
            // A null colour in the view model is reported as Color.Empty, so this getter never
            // returns null.
            get { return ViewModel.SelectedColour ?? System.Drawing.Color.Empty; }
            set {  ViewModel.SelectedColour = value; }
        }

        private ColourPickerFormViewModel ViewModel 
        { 
            get { return DataContext as ColourPickerFormViewModel; } 
            set { DataContext = value; }  
        }
    }
}
