/*
 * Supplies layout values for the repository frame page: a frame border width and a sidebar width.
 */
using System;
using System.Globalization;
using TalmeVio.Extensions;
using TalmeVio.Web;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.WebForm
{
	public class RepositoryFrame : Page
	{
		
		protected int FrameBorder
		{
			get
			{
				int result;

				// A missing or unparsable value falls back to 0, or to 1 for Chrome and Firefox.
				if (!Int32.TryParse(Request.QueryString["FrameBorder"], NumberStyles.Any, CultureInfo.InvariantCulture, out result))
				{
					result = 0;
                    if (Browser.IsChrome(Request.Browser) || Browser.IsFirefox(Request.Browser))
					{
						result = 1;
					}
				}

				return result;
			}
		}


        protected int SidebarWidth
        {
            get
            {
                // 250 is used when no width is configured.
                return AppSettings.RepositorySidebarDefaultWidth ?? 250;
            }
        }
    }
}
