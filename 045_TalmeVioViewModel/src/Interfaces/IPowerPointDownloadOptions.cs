/*
 * Declares a user control that receives PowerPoint slides through SetContext, with a CancelEdit
 * method.
 */
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
    public interface IPowerPointDownloadOptions : IUserControl
    {
        void SetContext(PowerPointSlideCollection slides);
        void CancelEdit();
    }
}
