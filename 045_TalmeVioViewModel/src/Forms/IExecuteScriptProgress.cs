/*
 * Declares a form whose Execute takes a connection and an ExecutableScriptInstruction and returns
 * a Task the caller can await.
 */
using System.Threading.Tasks;

using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.ViewModel.Forms
{
	public interface IExecuteScriptProgress : TalmeVio.ViewModel.Forms.IForm
	{
		Task Execute(Connection connection, ExecutableScriptInstruction instr);
	}
}
