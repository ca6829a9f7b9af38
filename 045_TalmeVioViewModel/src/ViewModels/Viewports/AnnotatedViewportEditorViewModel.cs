/*
 * Edits the slide list of an annotated viewport. Slides holds one list item per document slide, in
 * the same order, each named by the controller's slide description. The move and delete commands
 * change Slides first and then mirror the change in Viewport.Document.Slides, so both lists keep
 * the same order. SelectedSlideName reads and writes the description through the controller.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.ViewModels.Viewports
{
    public class AnnotatedViewportEditorViewModel : SerialisableObjectViewModelBase
    {
        public override string HelpUrl => "https://help.docs.example/create-a-viewport";

        public AnnotatedViewportEditorViewModel(ApplicationContext ctx, AnnotatedViewport viewport)
            : base(ctx)
        {
            // Created before the list is filled, because each item's name comes from the
            // controller.
            _controller = new AnnotatedViewportController(viewport);

            EditingObject = Viewport = viewport;

            Slides = new ObservableCollection<ListItemViewModel<GemBox.Presentation.Slide>>();
            foreach (var slide in Viewport.Document.Slides)
            {
                Slides.Add(new ListItemViewModel<GemBox.Presentation.Slide>(ctx, _controller.GetSlideDescription(slide), slide));
            }

            #region  Commands
            // Up and top are enabled only when the selection is not first; down and bottom only
            // when it is not last.
            MoveTop = new RelayCommand(_ => OnMoveTop(), _ => SelectedSlide != null && Slides.IndexOf(SelectedSlide) > 0);
            MoveUp = new RelayCommand(_ => OnMoveUp(), _ => SelectedSlide != null && Slides.IndexOf(SelectedSlide) > 0);
            MoveDown = new RelayCommand(_ => OnMoveDown(), _ => SelectedSlide != null && Slides.IndexOf(SelectedSlide) < Slides.Count - 1);
            MoveBottom = new RelayCommand(_ => OnMoveBottom(), _ => SelectedSlide != null && Slides.IndexOf(SelectedSlide) < Slides.Count - 1);
            Delete = new RelayCommand(_ => OnDelete(), _ => SelectedSlide != null);
            #endregion

        }

        void OnDelete()
        {
            // The slide is read from the item before the item leaves the list.
            var slide = SelectedSlide.Value;

            Slides.Remove(SelectedSlide);
            Viewport.Document.Slides.Remove(slide);
        }

        void OnMoveTop()
        {
            Slides.Move(Slides.IndexOf(SelectedSlide), 0);
            MoveSlide();
        }

        void OnMoveUp()
        {
            // Both indexes are computed before the move runs, so this swaps the item with the one
            // above it.
            Slides.Move(Slides.IndexOf(SelectedSlide), Slides.IndexOf(SelectedSlide) - 1);
            MoveSlide();
        }

        void OnMoveDown()
        {
            Slides.Move(Slides.IndexOf(SelectedSlide), Slides.IndexOf(SelectedSlide) + 1);
            MoveSlide();
        }

        void OnMoveBottom()
        {
            Slides.Move(Slides.IndexOf(SelectedSlide), Slides.Count - 1);
            MoveSlide();
        }

        /// <summary>
        /// Re-inserts the selected slide in the document at the item's new index. For example, with
        /// slides a, b, c and c selected, MoveTop gives items c, a, b; removing c from the document
        /// leaves a, b, and inserting it at index 0 restores c, a, b.
        /// </summary>
        void MoveSlide()
        {
            Viewport.Document.Slides.Remove(SelectedSlide.Value);
            Viewport.Document.Slides.Insert(Slides.IndexOf(SelectedSlide), SelectedSlide.Value);
        }

        public AnnotatedViewport Viewport { get; private set; }

        public ObservableCollection<ListItemViewModel<GemBox.Presentation.Slide>> Slides { get; private set; }

        private ListItemViewModel<GemBox.Presentation.Slide> _selectedSlide;
        public ListItemViewModel<GemBox.Presentation.Slide> SelectedSlide
        {
            get { return _selectedSlide; }
            set
            {
                if (SelectedSlide != value)
                {
                    _selectedSlide = value;
                    OnPropertyChanged("SelectedSlide");
                    OnPropertyChanged("SelectedSlideName");
                }
            }
        }

        public string SelectedSlideName
        {
            // When nothing is selected, a null slide is passed to the controller.
            get { return _controller.GetSlideDescription(SelectedSlide?.Value); }
            set
            {
                if (SelectedSlideName != value)
                {
                    // The item's Name is updated as well, so the list shows the new description.
                    _controller.SetSlideDescription(SelectedSlide?.Value, value);
                    if (SelectedSlide != null)
                        SelectedSlide.Name = value;

                    OnPropertyChanged("SelectedSlideName");
                }
            }
        }

        #region Commands
        public ICommand MoveTop { get; set; }

        public ICommand MoveUp { get; set; }

        public ICommand MoveDown { get; set; }

        public ICommand MoveBottom { get; set; }


        public ICommand Delete { get; set; }
        #endregion

        TalmeVio.Controller.AnnotatedViewportController _controller;
    }
}
