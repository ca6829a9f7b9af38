/*
 * Adapts the shared Power BI controller to Excel. Updates run inside an Excel hide-update scope on
 * the workbook's application, and access tokens come from an Azure Active Directory web sign-in
 * dialog.
 */
using System;
using Microsoft.Office.Interop.Excel;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.Controller
{
	public class PowerBIController : TalmeVio.Controller.PowerBIController
	{
		protected override IDisposable BeginUpdating()
		{
			return new ExcelHideUpdate(((Excel.Model.Workbook)this.Workbook).ExcelWorkbook.Application);
		}

		public PowerBIController()
		{
		}

		public PowerBIController(TalmeVio.Model.Workbook book, DisplayObject displayObject) : base(book, displayObject)
		{
		}

		protected override string GetAccessToken()
		{
			string text = null;
			bool? result = FormExtensions.ShowDialog<IWebAuthentication>(delegate(IWebAuthentication f)
			{
				f.AuthType = WebAuthenticationTypes.AzureActiveDirectory;
			}, delegate(IWebAuthentication f)
			{
				text = f.AccessToken;
			}, null, null);
			// A null dialog result counts as cancelled. The token is returned only when the dialog
			// was confirmed and produced non-empty text; otherwise the method returns null.
			bool ifOk = result.GetValueOrDefault();
			if (ifOk && !string.IsNullOrEmpty(text))
			{
				return text;
			}
			return null;
		}
	}
}
