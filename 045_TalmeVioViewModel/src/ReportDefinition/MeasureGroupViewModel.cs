/*
 * Names a measure group list item, passing the name and caption unchanged to
 * ListItemViewModelBase.
 */
using TalmeVio.Data;

namespace TalmeVio.ViewModel.ReportDefinition
{
    public class MeasureGroupViewModel : ListItemViewModelBase
    {
        public MeasureGroupViewModel(ApplicationContext ctx, string name, string caption)
            : base(ctx, name, caption)
        {
        }
    }
}
