namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    /// <summary>
    /// This class describes the type of control we want to display to the user.
    /// </summary>
    public enum ControlType
    {
        /// <summary>
        /// The control will just show the Axis as a single level tree view control, letting the user
        /// select a single value from the axis.
        /// </summary>
        AxisTreeview,

        /// <summary>
        /// The control will show the Axis as perform like the above, but will have a 
        /// text box at the top to allow the user to filter the view to find what they need.
        /// </summary>
        AxisTreeviewWithFilter,

        /// <summary>
        /// The control will just show the axis as a vertical stack panel with radio buttons
        /// indicating to the user, how many instances of the axis will be available.
        /// </summary>
        SingleDimensionAxis,

        /// <summary>
        /// The control will squash the drop downs for the axis against each other next to one another.  Normally these
        /// controls are used in dialogs controls, because they take up less room.
        /// </summary>
        Dimension,

        /// <summary>
        /// Does not use the AxisConfiguration or Dimension to present this control, instead it is always offered a
        /// GradientPickerViewModel.
        /// </summary>
        GradientPicker
    }
}
