using System.Security.Principal;

namespace TalmeVio.Web.Security
{
    /// <summary>
    /// The GenericIdentity used to signify the task scheduling thread.
    /// It is passed along the call stack as the User Identity object.
    /// </summary>
    public class SchedulingIdentity : GenericIdentity
    {
        /// <summary>
        /// The name "scheduling" marks calls made by the task scheduling thread rather than by a
        /// web user.
        /// </summary>
        public SchedulingIdentity()
            : base("scheduling")
        {
        }
    }
}
