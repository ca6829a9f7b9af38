/*
 * Declares a form that reports two independent read-only choices, RestoreBackup and ClearBackup.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface IBackupXmlActionPicker : TalmeVio.ViewModel.Forms.IForm
	{
		bool RestoreBackup { get; }
		bool ClearBackup { get; }
	}
}
