/*
 * Stores a posted challenger flag as a response cookie. It follows the shared controller sequence:
 * start a request timer, run Inititialise, read the JSON body, and finally clear the thread
 * context.
 */
using System;
using System.Security;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Data.Services;
using System.ServiceModel.Web;
using TalmeVio;
using TalmeVio.Web.Core;
using System.Globalization;

namespace SolreNix.API
{
	public class ConfigurationController : BaseController
	{
		internal class ConfigRequestMessage{
			public Boolean isChallenger;
		}
		
		public Object Post(string id, HttpRequestMessage request)
		{
			try
			{
				using (StartRequestTimer("Post"))
				{
					Inititialise();
					ConfigRequestMessage value = GetJsonContent<ConfigRequestMessage>(request);
					if (id == "isChallenger")
					{
						// The bool is formatted with the invariant culture and then lowercased, so
						// true becomes "True" and then "true"; HttpOnly hides the cookie from page
						// scripts.
						HttpCookie isChallengerCookie = new HttpCookie("x-tenant-isaxlchallenger", value.isChallenger.ToString(CultureInfo.InvariantCulture).ToLowerInvariant())
						{
							HttpOnly = true,
							Secure = request.RequestUri.Scheme == Uri.UriSchemeHttps // only send this cookie over secure conns
						};
						HttpContext.Current.Response.SetCookie(isChallengerCookie);

					}
					else
					{
						// Any id other than isChallenger gets a 400 response and sets no cookie.
						Logger.Error("Invalid id {id}", id);
						return Content(HttpStatusCode.BadRequest, new { error = "Invalid id " + id });
					}
					return Content(HttpStatusCode.OK, new { message = "OK" });
				}
			}
			catch (Exception ex)
			{
				return HandleError(ex);
			}
			finally
			{
				// Runs on success, on error and on the early return, undoing the
				// TaskThreadContext.Current that Inititialise set.
				TalmeVio.TaskThreadContext.Current = null;
			}
		}
	}
}
