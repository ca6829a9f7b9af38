/*
 * Round-trips a workbook posted as base64 JSON. It decodes the bytes, loads them into a
 * WebRenderer, updates passwords and returns the renderer's unstyled export as base64.
 */
using System;
using System.Net.Http;
using System.Security;
using System.Web;
using System.Data.Services;
using System.ServiceModel.Web;
using Newtonsoft.Json;
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.Web;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc;
using TalmeVio.Repository;
using TalmeVio.Data.Providers;

namespace SolreNix.API
{
	public class RefreshController : BaseController
	{
		// POST api/<controller>
		public Object Post(System.Net.Http.HttpRequestMessage value)
		{
			try
			{
				using (StartRequestTimer("Post"))
				{
					// Must come first because it creates the Context handed to the renderer below.
					Inititialise();

					dynamic obj = JsonConvert.DeserializeObject(value.Content.ReadAsStringAsync().Result);

					// A missing workbook field or invalid base64 throws, and the catch turns that
					// into a 500 response.
					byte[] workbook = Convert.FromBase64String((string)obj.workbook);

					WebRendererWS rw = new WebRenderer(Context);
					WebRendererWS.LoadOptions loadOptions = new WebRendererWS.LoadOptions();
					rw.LoadWorkbookFromBinary(workbook, Context, loadOptions);
					rw.UpdatePasswords();

					// These out values from the export are discarded and never reach the caller.
					string sheetName;
					string brokenLinksError;

					return new
					{
						workbook = System.Convert.ToBase64String(rw.ConditionallyGetExcelXls(RangeRenderType.NoStyle, null, null, null, false, out sheetName, out brokenLinksError))
					};
					
				}
			}
			catch (Exception ex)
			{
				return HandleError(ex);
			}
			finally
			{
				TalmeVio.TaskThreadContext.Current = null;
			}
		}
	}
}
