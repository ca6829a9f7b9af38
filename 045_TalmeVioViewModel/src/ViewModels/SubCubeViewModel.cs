/*
 * Member selection view model for a sub-cube hierarchy; it stores the given report and dimension
 * and tells its base class to ignore sub-cubes.
 */
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels
{
    public class SubCubeViewModel : AdvancedMemberSelectionsViewModel
    {
        public SubCubeViewModel(Report report, Dimension subCubeHierarchy)
        {
            this.Report = report;
            this.Dimension = subCubeHierarchy;
        }

        protected override bool IgnoreSubCubes => true;
    }
}
