/*
 * Wraps a single DrillableAttribute, fixed at construction, and shows its UniqueName as the
 * caption.
 */
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.ReportDefinition
{
    public class DrillableAttributeViewModel
        : ViewModelBase
    {
        public DrillableAttribute Attribute { get; private set; }

        public DrillableAttributeViewModel(ApplicationContext ctx, DrillableAttribute attribute)
            : base(ctx)
        {
            Attribute = attribute;
        }

        public string Caption
        {
            get { return Attribute.UniqueName; }
        }
    }
}
