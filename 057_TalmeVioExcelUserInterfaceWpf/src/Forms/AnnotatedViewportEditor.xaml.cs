/*
 * Editor window for an AnnotatedViewport. The constructor only initialises the window. Assigning
 * Viewport builds a new AnnotatedViewportEditorViewModel around the value and hands it to
 * WindowBase.InitialiseViewModel. The getter reads the viewport back through DataContext.
 */
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.Viewports;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    public partial class AnnotatedViewportEditor : IAnnotatedViewportEditor
    {
        private readonly ApplicationContext _ctx;

        public AnnotatedViewportEditor(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;

            WindowBase.InitialiseWindow(this);
        }

        public AnnotatedViewportEditorViewModel ViewModel => DataContext as AnnotatedViewportEditorViewModel;

        /// <inheritdoc />
        public AnnotatedViewport Viewport
        {
            // Yields null whenever DataContext is not an AnnotatedViewportEditorViewModel, through
            // the as cast and the ?. chain.
            get => ViewModel?.Viewport;
            set
            {
                WindowBase.InitialiseViewModel(this, new AnnotatedViewportEditorViewModel(_ctx, value));
            }
        }
    }
}
