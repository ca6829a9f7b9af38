/*
 * Declares a form given a workbook set, licence validity and evaluation flags, licence details and
 * Excel detail string pairs.
 */
using System.Collections.Generic;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface ISystemInfo : IForm
	{
		void SetContext(WorkbookSet wbs, bool LicenseValid, bool LicenseEval, Dictionary<string, string> licenseDetails, List<System.Tuple<string, string>> excelDetails);
	}
}
