/*
 * Exposes one ColorGradient, given at construction along with the application context, for a
 * gradient picker view to bind to.
 */
namespace TalmeVio.ViewModel.ViewModels.ColourPicker
{
    using TalmeVio.Model;

    public class GradientPickerViewModel : ViewModelBase
    {
        public GradientPickerViewModel(ApplicationContext ctx, ColorGradient gradient)
            : base(ctx)
        {
            Gradient = gradient;
        }

        public ColorGradient Gradient { get; private set; }
    }
}
