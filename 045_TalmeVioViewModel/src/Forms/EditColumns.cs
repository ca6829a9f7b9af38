/*
 * Column edit form: Cancel cancels the repository and OK runs an apply-edit command, each before
 * calling the base form's handler.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
    public class EditColumns : AtttibutesCommon
    {
        public override void Cancel()
        {
            talmeVioRepository.Cancel();
            base.Cancel();
        }

        public override void OK()
        {
            // The `as` cast hands the command null when the cell set is not an IDatasetProvider.
            ApplyEditCommand applyEditCommand = new ApplyEditCommand(AuthenticationProvider, Dataset.Cellset as IDatasetProvider, currentSheet, talmeVioRepository);
            applyEditCommand.Doit();            
            base.OK();
        }
    }
}
