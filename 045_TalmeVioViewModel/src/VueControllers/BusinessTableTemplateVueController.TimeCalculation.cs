/*
 * Copies a dynamic time-calculation definition into a hierarchy-and-level picker, always setting
 * the hierarchy and setting the level only when the definition names one.
 */
using TalmeVio.Core;
using TalmeVio.Model;
using TalmeVio.Repository;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class BusinessTableTemplateVueController : ReportVueController
    {

        private void SetTimeCalculation(HierarchyAndLevelPickerViewModel picker, dynamic def)
        {
            var hierarchyPickerVM = picker.HierarchyPicker;

            hierarchyPickerVM.SelectedHierarchy = (string)def.hierarchy.uniqueName;

            // The level is optional: when it is missing or its unique name is empty, the picker's
            // current level selection is left as it was.
            if (def.level != null && !string.IsNullOrEmpty((string)def.level.uniqueName))
            {
                picker.SelectedLevelUniqueName = (string)def.level.uniqueName;
            }

        }

    }

}
