namespace TalmeVio.Web.Mvc.Controller
{
    using Model;
    using TalmeVio.Model.PowerBI;

    /// <summary>
    /// The power BI controller.
    /// </summary>
    public class PowerBIController : TalmeVio.Controller.PowerBIController
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PowerBIController"/> class.
        /// </summary>
        public PowerBIController()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PowerBIController"/> class.
        /// </summary>
        /// <param name="book">
        /// The book.
        /// </param>
        /// <param name="displayObject">
        /// The displayObject.
        /// </param>
        public PowerBIController(TalmeVio.Model.Workbook book, DisplayObject displayObject)
            : base(book, displayObject)
        {
        }

        /// <summary>
        /// The web has no sign-in dialog: the token is acquired silently for the signed-in user,
        /// and null is returned when that fails.
        /// </summary>
        protected override string GetAccessToken()
        {
            try
            {
                return ServiceProvider.Current.GetInstance<TalmeVio.Identity.ActiveDirectoryAuthentication>().GetAccessTokenSilent(Resource, Scopes);
            }
            catch
            {
                return null;
            }
        }
    }
}
