/*
 * Declares a form with a read-write Range Selection and two flags, SingleSelect and
 * AutoPickAllData.
 */
using System;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IRangePicker : IForm
	{
		bool SingleSelect { get; set; }
		TalmeVio.Model.Range Selection { get; set; }
		bool AutoPickAllData { get; set; }
	}
}
