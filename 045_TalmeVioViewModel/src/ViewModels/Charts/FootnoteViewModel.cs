using TalmeVio.Model.Charting.JSCharting;

namespace TalmeVio.ViewModel.ViewModels.Charts
{
    /// <summary>
    /// Basic display of Footnotes, since a title is already exported a footnote is not needed
    /// so this is a small version of the title view model
    /// </summary>
    public class FootnoteViewModel : ViewModelBase
    {
        /// <summary>
        /// Without a footnote, DisplayText reads as null and writes are ignored.
        /// </summary>
        public FootnoteViewModel()
        {
        }

        public FootnoteViewModel(Footnote f)
        {
            footnote = f;
        }

        /// <summary>
        /// wrapper around the caption so that tthe binding can still exist when there is no footnote value
        /// </summary>

        public string DisplayText
        {
            get
            {
                return footnote?.Caption;
            }
            set
            {
                // Edits apply only when a footnote exists; otherwise no change is raised and the
                // binding keeps its text.
                if (footnote != null && DisplayText != value)
                {
                    footnote.Caption = value;
                    OnPropertyChanged(nameof(DisplayText));
                }
            }
        }

        public Footnote footnote { get; private set; }
    }
}
