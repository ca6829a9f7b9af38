using System.Collections.Generic;

namespace TalmeVio.Repository
{
    /// <summary>
    /// A simple container that represents a repository user group
    /// </summary>
    public class RepositoryGroup
    {
        /// <summary>
        /// This list is created in the constructor and has no setter, so Members is never null and
        /// callers change its contents in place.
        /// </summary>
        private List<string> _members;

        public RepositoryGroup()
        {
            _members = new List<string>();
        }

        /// <summary>
        /// A collection of the other groups that this group is a member of. This is a collection of the group SIDs.
        /// </summary>
        public List<string> Members
        {
            get { return _members; }
        }

        /// <summary>
        /// The name of the group
        /// </summary>
        public string Name
        {
            get;
            set;
        }


        /// <summary>
        /// The SID of the group
        /// </summary>
        public string SID
        {
            get;
            set;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A plain holder for per-user settings as returned by GetUserSettings.
    /// </summary>
    public class RepositoryUserSettings
    {
        public string StartupReport
        {
            get;
            set;
        }

        public string DefaultView
        {
            get;
            set;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public int UserID
        {
            get;
            set;
        }
    }
}
