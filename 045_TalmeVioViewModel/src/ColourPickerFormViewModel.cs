namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Provides translation from the model layer to the controls
    /// </summary>
    public class ColourPickerFormViewModel : ViewModelBase
    {
        /// <summary>
        /// The colour picker to display in the form
        /// </summary>
        public ColourPickerViewModel ColourPicker { get; private set; }

        /// <summary>
        /// Provides translation from the model layer to the controls
        /// </summary>
        public ColourPickerFormViewModel(ApplicationContext ctx)
            : base(ctx)
        {
            // Each form owns a new picker; the form properties below simply forward to it.
            ColourPicker = new ColourPickerViewModel(ctx);
        }

        /// <summary>
        /// The selected colour
        /// </summary>
        public System.Drawing.Color? SelectedColour
        {
            get { return ColourPicker.SelectedColour; }
            set { ColourPicker.SelectedColour = value; }
        }

        /// <summary>
        /// Whether the colour None should mean transparent or empty
        /// </summary>
        public bool ColourNoneIsTransparent {
            set
            {
                // Write-only and forwarded; the picker uses it only to choose what the clear
                // command selects.
                ColourPicker.ColourNoneIsTransparent = value;
            }
        }
    }
}
