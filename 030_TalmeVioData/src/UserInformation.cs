/*
 * Pairs a user name with the UserNameIsPii flag that the second constructor sets alongside it;
 * both are plain settable properties.
 */
namespace TalmeVio.Data
{
    public class UserInformation
    {
        /// <summary>
        /// XmlDeserializer requires a default constructor 
        /// </summary>
        public UserInformation() { }

        public UserInformation(string userName, bool userNameIsPii)
        {
            UserName = userName;
            UserNameIsPii = userNameIsPii;
        }
        public string UserName { get; set; }
        public bool UserNameIsPii { get; set; }
    }
}
