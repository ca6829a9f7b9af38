/*
 * Declares a form whose SetContext overloads accept either an Axis or a TupleArray.
 */
using OlapData = TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface ITupleArrayEditor : IForm
	{
		void SetContext(OlapData.Axis Axis);
		void SetContext(OlapData.TupleArray Tuples);
	}
}
