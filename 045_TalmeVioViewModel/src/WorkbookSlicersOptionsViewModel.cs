/*
 * Exposes the slicer print options, five flags and one title, for editing. The slicer collection
 * is handed to the base constructor. Every property keeps no field of its own and goes through the
 * base's GetValue and SetValue.
 */
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
    public class WorkbookSlicersOptionsViewModel : ObjectPropertiesBaseViewModel
    {
        public WorkbookSlicersOptionsViewModel(ApplicationContext ctx, WorkbookDimensionSlicerCollection slicers) : base(ctx, slicers) { }

        public bool Print
        {
            get { return GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// These print options are set independently: nothing in this class ties PrintPortrait,
        /// PrintTitle or the later flags to whether Print is true, so any rule linking them must
        /// live elsewhere.
        /// </summary>
        public bool PrintPortrait
        {
            get { return GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        public string PrintTitle
        {
            get { return GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public bool PrintAddToEnd
        {
            get { return GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        public bool PrintSelectionsOnly
        {
            get { return GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        public bool PrintAsTable
        {
            get { return GetValue<bool>(); }
            set { this.SetValue(value); }
        }

    }

}
