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
}
