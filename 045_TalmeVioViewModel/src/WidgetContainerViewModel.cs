/*
 * Wraps a widget container for the UI. Editing opens the widget editor and, when it returns true,
 * raises a change for every property so bindings re-read the widget name.
 */
using TalmeVio.Extensions;
using TalmeVio.Model.Widgets;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
  public class WidgetContainerViewModel : ResizeableControlViewModel
  {
    public WidgetContainerViewModel(ApplicationContext ctx, WidgetContainer container)  : base(ctx)
    {
      WidgetContainer = container;
    }

    public WidgetContainer WidgetContainer { get; private set; }

    internal override void OnEdit()
    {
      if (FormExtensions.ShowDialog<IWidgetEditor>(f => f.SetContext(WidgetContainer)).GetValueOrDefault())
      {
        OnPropertyChanged(null);	
      }
    }

    public bool HasWidgetName => !WidgetName.IsNullOrEmpty();

    public string WidgetName => WidgetContainer?.Widget?.Name;
  }
}
