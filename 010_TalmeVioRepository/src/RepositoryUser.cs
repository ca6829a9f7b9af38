using System.Collections.Generic;

namespace TalmeVio.Repository
{
    /// <summary>
    /// Represents a repository identifiable user.
    /// </summary>
    public class RepositoryUser
    {
        #region Properties


        /// <summary>
        /// The Email of the account
        /// </summary>
        public string Email
        {
            get;
            set;
        }

        /// <summary>
        /// A unique name for the user based on the login (without .\).
        /// </summary>
        public string UserName
        {
            get;
            set;
        }

        /// <summary>
        /// The display name of the user.
        /// </summary>
        public string DisplayName
        {
            get;
            set;
        }
        /// <summary>
        /// Boolean indicating whether the user is mapped to an authenticated user.
        /// A user won't be mapped if they are a member of a group or are associated with the report schedule
        /// </summary>
        public bool isMapped { get; set; }

        /// <summary>
        /// The SID of the user account. E.g. 'S-1-15-2-57283520-109834386-3784292024-2330506671-1951719638-818432630-3549750418-118994837'
        /// </summary>
        public string SID
        {
            get;
            set;
        }

        /// <summary>
        /// The ID of the country that the user is based in
        /// </summary>
        public string CountryID
        {
            get;
            set;
        }

        /// <summary>
        /// List of any other fields stored for a user: Integer field ID and the value
        /// </summary>
        public List<System.Tuple<int, string>> OtherFields
        {
            get;
            // Only the constructor sets this property, so the list is never null and callers add
            // fields to it in place.
            private set;
        }

        /// <summary>
        /// The ID of the primary group that this user is a member of.  This only applies to AD mode and will be null in other modes
        /// </summary>
        public int? PrimaryGroupId
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// Constructs a SID for the primary group using this users SID (which it is based on).
        /// Assumes that the SID has already been set and will return null if it hasn't.  
        /// Obviously if the Primary group ID hasn't been set it will also return null.
        /// </summary>
        /// <returns></returns>
        public string ConstructPrimaryGroupSid()
        {
            // A null PrimaryGroupId returns null before SID is read, so a missing SID causes no
            // error in that case.
            if (!PrimaryGroupId.HasValue) { return null; }
            // The text up to and including the last dash is kept, and the group ID is appended;
            // for example, SID S-1-5-21-10-20-30-1105 with group ID 513 gives
            // S-1-5-21-10-20-30-513. A null SID throws NullReferenceException here, not null as
            // the summary says.
            return SID.Substring(0, SID.LastIndexOf('-') + 1) + PrimaryGroupId.ToString();
        }

        public RepositoryUser()
        {
            OtherFields = new List<System.Tuple<int, string>>();
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
