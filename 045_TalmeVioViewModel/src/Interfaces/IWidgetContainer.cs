/*
 * Data container that exposes a settable widget container from the model's widgets namespace.
 */
namespace TalmeVio.ViewModel.Interfaces
{
    using TalmeVio.Model.Widgets;

    public interface IWidgetContainer: IDataContainer
    {
        WidgetContainer WidgetContainer { get; set; }
    }
}
