/*
 * A list item that carries a numeric value. The default of NaN marks an item created without one.
 */
namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class ListItemWithValue : ListItemViewModelBase
    {
        public ListItemWithValue(ApplicationContext ctx, string name, string caption = null, double value = double.NaN)
            : base(ctx, name, caption)
        {
            Value = value;
        }

        public double Value { get; set; }
    }

}
