/*
 * Declares a form initialised with a connection, which returns a Cube and a join property string.
 */
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Forms.Planning
{
	public interface IPlanningCubeEditor : IForm
	{
		void Init(Connection conn);
		TalmeVio.Data.PivotDefinition.Cube GetCube();
		string GetCubeJoinProperty();
	}
}
