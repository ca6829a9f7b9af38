/*
 * Wraps a slide definition for editing. Its source range and title live in range view models until
 * AcceptEdit writes them back, while the flag properties write straight through to the slide.
 * Slides are reordered by dropping one onto another, which moves it within the parent publication
 * options view model's Slides list.
 */
using System;
using System.Windows.Input;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
    public class PowerPointSlideViewModel : ListItemViewModelBase
    {
        private PublicationOptionsViewModel _parentVM;

        public PowerPointSlideViewModel(ApplicationContext ctx, PowerPointSlide slide, PublicationOptionsViewModel parentVM)
            : base(ctx, null, null)
        {
            EditingObject = slide;
            Slide = slide;

            // Edits happen on these view models; the slide itself is updated only in AcceptEdit.
            SourceRange = new RangeViewModel(ctx, Slide.SourceRange);

            TitleRange = new StringRangeViewModel(ctx, slide.Title, true);

            // Kept so that a dropped slide can reach the list it leaves and the list it joins.
            _parentVM = parentVM;

            // Dragging does nothing itself; only the drop target acts.
            Dragging = new RelayCommand(o => { });
            DroppedOn = new RelayCommand(o => { OnDroppedOn(o); }, o => CanDropOn(o));

        }

        public override void AcceptEdit()
        {
            base.AcceptEdit();
            
            Slide.SourceRange = SourceRange.Range;

            // A title with a range becomes a range-backed variable. Otherwise the typed text is
            // stored as a plain string variable.
            if (TitleRange.Range != null)
                Slide.Title = new StringRangeVariable(TitleRange.Range);
            else
                Slide.Title = new StringVariable(TitleRange.StringValue);
        }

        public PowerPointSlide Slide { get; }

        public RangeViewModel SourceRange { get; private set; }

        public StringRangeViewModel TitleRange { get; private set; }
             
               
        public bool ResizeToFit
        {
            get { return Slide.ResizeToFit; }
            set
            {
                if (ResizeToFit != value)
                {
                    Slide.ResizeToFit = value;
                    OnPropertyChanged("ResizeToFit");
                }
            }
        }

        public bool CreatePowerpointCharts
        {
            get { return Slide.CreatePowerpointCharts; }
            set
            {
                if (CreatePowerpointCharts != value)
                {
                    Slide.CreatePowerpointCharts = value;
                    OnPropertyChanged("CreatePowerpointCharts");
                }
            }
        }

        public bool KeepAspectRatio
        {
            get { return Slide.KeepAspectRatio; }
            set
            {
                if (KeepAspectRatio != value)
                {
                    Slide.KeepAspectRatio = value;
                    OnPropertyChanged("KeepAspectRatio");
                }
            }
        }

        public bool UseTitle
        {
            get { return Slide.UseTitle; }
            set
            {
                if (UseTitle != value)
                {
                    Slide.UseTitle = value;
                    OnPropertyChanged("UseTitle");
                }
            }            
        }

        #region Deag drop stuff

        public ICommand Dragging { get; }
        public ICommand DroppedOn { get; }
        public bool IsExpanded { get; set; }

        private bool CanDropOn(object o)
        {
            // Only another slide view model can be dropped onto this one.
            return o != this && o is PowerPointSlideViewModel;
        }

        private void OnDroppedOn(object o)
        {
            if (!CanDropOn(o)) return;

            var src = o as PowerPointSlideViewModel;
            if (src == null) return;

            // The index is read after the removal, so the dragged slide lands just before this
            // one. In A, B, C, dropping C on A gives C, A, B, and dropping A on C gives B, A, C.
            src._parentVM.Slides.Remove(src);
            _parentVM.Slides.Insert(_parentVM.Slides.IndexOf(this), src);
        }

        #endregion
    }
}
