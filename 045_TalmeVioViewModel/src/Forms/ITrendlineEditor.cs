/*
 * Declares a form whose InitForm receives a workbook set, a Trendline and series information as
 * string key-value pairs.
 */
using System.Collections.Generic;

namespace TalmeVio.ViewModel.Forms
{
	public interface ITrendlineEditor : IForm
	{
		void InitForm(TalmeVio.Model.WorkbookSet wbs, TalmeVio.Model.Trendline tl, System.Collections.Generic.List<KeyValuePair<string, string>> serinfo);
	}
}
