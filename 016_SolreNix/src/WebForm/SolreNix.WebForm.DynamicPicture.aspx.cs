/*
 * Streams an image response. The query values cache and ct set the cacheability and content type.
 * For type=userimage, the bytes that Repository.GetUserImage returns for the numeric uid are
 * written out. Any other type value gets the headers and an empty body.
 */
namespace SolreNix.WebForm
{
    using System;
    using TalmeVio.Model;
    using TalmeVio.Web.Repository;
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Page for generating dynamic images for use in TalmeVio spreadsheets
    /// </summary>
    public partial class DynamicPicture : Page
    {
        /// <summary>
        /// Handle the page's Load event
        /// </summary>
        /// <param name="sender">the sending control</param>
        /// <param name="e">the event arguments</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            var responseCachebility = System.Web.HttpCacheability.NoCache;
            if (this.Request.QueryString["cache"] != null)
            {
                // The cache value must name an HttpCacheability member; without it the response is
                // NoCache.
                responseCachebility = TalmeVio.Enum.ParseEnum<System.Web.HttpCacheability>(this.Request.QueryString["cache"]);
            }

            string contentType = "image/png";
            string requestedType = Request.QueryString["ct"];
            // Requires the image/ prefix and no "svg" anywhere, ignoring case: image/jpeg is used,
            // while image/svg+xml or text/html fall back to image/png.
            if (requestedType != null
                && requestedType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                && requestedType.IndexOf("svg", StringComparison.OrdinalIgnoreCase) < 0)
            {
                contentType = requestedType;
            }

            Response.Cache.SetCacheability(responseCachebility);
            Response.ContentType = contentType;

            if (this.Request.QueryString["type"] == "userimage")
            {
                // uid must parse as an int, or int.Parse throws and the page fails.
                int nUserIdenity = int.Parse(this.Request.QueryString["uid"]);
                var repository = new Repository();
                var bytes = repository.GetUserImage(nUserIdenity);
                Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
