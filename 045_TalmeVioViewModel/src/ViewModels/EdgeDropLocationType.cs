/*
 * Nine drop positions on a target: its center, four edges and four corners.
 */
namespace TalmeVio.ViewModel.ViewModels
{
    public enum EdgeDropLocationType
    {
        Center,
        Top,
        Left,
        Bottom,
        Right,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
