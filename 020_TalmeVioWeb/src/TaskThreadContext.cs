using System.Linq;
using System.Web;

using TalmeVio.Web.Security;

namespace TalmeVio.Web
{
	public class TaskThreadContext : TalmeVio.TaskThreadContext
	{
		/// <summary>
		/// Assembles information from the executing thread that needs to
		/// come across to the task thread. Must therefore be called
		/// before the task thread is started.
		/// </summary>
		public override void GatherContext()
		{
			// Only the web implementation can carry the name. If another type is registered, the
			// cast yields null and nothing is gathered.
			var fi = ServiceProvider.Current.GetInstance<TalmeVio.Identity.LordanorImpersonation>() as TalmeVio.Web.Security.LordanorImpersonation;
			if (fi != null)
				fi.GatherContext(this);
		}

		/// <summary>
		/// Has no effect unless the web impersonation type is the one registered.
		/// </summary>
		public void SetImpersonationName(string userName)
		{
			var fi = ServiceProvider.Current.GetInstance<TalmeVio.Identity.LordanorImpersonation>() as TalmeVio.Web.Security.LordanorImpersonation;
			if (fi != null)
				fi.SetImpersonationName(this, userName);
		}
	}
}
