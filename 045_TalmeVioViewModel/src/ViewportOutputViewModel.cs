/*
 * Edits one output parameter through two child range editors seeded from its current range and
 * value. Each editor's callback writes the new choice back into the shared OutputParameter and
 * raises a change notification for that editor's own property.
 */
using System;
using TalmeVio.Extensions;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
  public class ViewportOutputViewModel : ViewModelBase
  {
    /// <summary>
    /// The parameterless constructor gets the context from the service locator and starts from a
    /// new, empty OutputParameter.
    /// </summary>
    public ViewportOutputViewModel() : this(ServiceProvider.Current.GetInstance<ApplicationContext>(), new OutputParameter())
    {
    }

    public ViewportOutputViewModel(ApplicationContext ctx,OutputParameter output) : base(ctx)
    {
      Output = output;

      OutputRange = new RangeViewModel(ctx, output.Range, false, r => SetRange(r));
      OutputValue = new StringRangeViewModel(ctx, output.Value, false, v => SetValue(v), false);
    }

    private void SetValue(IVariable v)
    {
      Output.Value = v;
      OnPropertyChanged(nameof(OutputValue));
    }

    private void SetRange(Range r)
    {
      Output.Range = r;
      OnPropertyChanged(nameof(OutputRange));
    }

    public OutputParameter Output { get; private set; }
    public RangeViewModel OutputRange { get; set; }
    public RangeViewModel OutputValue { get; set; }
  }
}
