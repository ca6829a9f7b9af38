using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
    /// <summary>
    /// Set model and view model, then call Init.
    /// </summary>
    public interface IPagedViewportEditor : IForm
    {
        PagedViewport PagedViewport { get; set; }
        PagedViewportViewModel PagedViewportViewModel { get; set; }
        void Init();
    }

    /// <summary>
    /// The web-view (Vue) form of the paged viewport editor.
    /// </summary>
    public interface IVuePagedViewportEditor : IPagedViewportEditor, IVueForm
    {
    }
}
