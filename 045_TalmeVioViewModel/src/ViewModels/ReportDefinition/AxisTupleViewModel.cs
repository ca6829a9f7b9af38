/*
 * Grid editor view model for axis tuples; it adds only its own help link to the behaviour
 * inherited from GridEditorViewModel.
 */
using TalmeVio.Model;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{
    public class AxisTupleViewModel : GridEditorViewModel
    {
        public override string HelpUrl => "https://help.docs.example/axis-set-editor-tuples";

        public AxisTupleViewModel(ApplicationContext ctx, Grid grid) 
            : base(ctx, grid)
        {
        }
    }
}
