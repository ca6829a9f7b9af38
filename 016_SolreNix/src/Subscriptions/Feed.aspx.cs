/*
 * Serves one subscription as an RSS 2.0 feed. Page_Load reads the subscription id from the request
 * and fetches that subscription's results from the repository. It writes an rss/channel document
 * with one item per result into an in-memory string, then sends that string as the text/xml
 * response.
 */
namespace SolreNix.Subscriptions
{
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using TalmeVio;
    using TalmeVio.Web.Repository;
    using TalmeVio.Model.Subscriptions;
    using TalmeVio.Model.IO;
    using TalmeVio.Web.Site.WebControls;
    using System.Xml;
    using System.Xml.XPath;
    using System.IO;

    /// <summary>
    /// XML feed pages (for RSS Reader).
    /// </summary>
    public partial class Feed : TalmeVio.Web.Site.WebControls.Page
    {
        /// <summary>
        /// Page load event handler.
        /// </summary>
        /// <param name="sender">Object sender.</param>
        /// <param name="e">Event args.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Request["id"] looks in the query string, form, cookies and server variables.
            // Guid.Parse throws if the value is missing or is not a GUID, so no feed is written.
            string id = Request["id"];

            Guid subguid = Guid.Parse( id );
            Repository repository = new Repository();

            SubscriptionResults res = repository.GetSubscriptionFeed( subguid );

            using (StringWriter sw = new StringWriter())
            {
                using (XmlTextWriter tw = new XmlTextWriter(sw))
                {
                    tw.WriteStartElement("rss");
                    tw.WriteAttributeString("version", "2.0");
                    tw.WriteAttributeString("xmlns", "dc", null, "http://purl.org/dc/elements/1.1/");
                    tw.WriteStartElement("channel");

                    tw.WriteElementString("title", res.ChannelName);
                    tw.WriteElementString("link", ApplicationUrl);
                    tw.WriteElementString("description", "SolreNix Repository");

                    // Each result becomes one item. An empty result set still produces a channel
                    // with only its title, link and description.
                    foreach (SubscriptionResult result in res)
                    {
                        tw.WriteStartElement("item");
                        tw.WriteElementString("author", result.Author);
                        tw.WriteElementString("creator", "dc", result.Author);
                        tw.WriteElementString("title", result.Title);
                        tw.WriteElementString("description", result.Description);
                        tw.WriteElementString("link", result.Link);
                        // The "r" format labels the time GMT but does not convert it, so the value
                        // is converted to UTC first to make the RFC 1123 stamp correct.
                        tw.WriteElementString("pubDate", result.PubDate.ToUniversalTime().ToString("r"));
                        tw.WriteEndElement();  // End of item
                    }

                    tw.WriteEndElement();   // End of channel element
                    tw.WriteEndElement();   // End of rss element
                }
                // The content is read only after the inner using block has disposed the
                // XmlTextWriter, which flushes its closing tags into the StringWriter.
                this.Response.ContentType = "text/xml";
                this.Response.Write(sw.ToString());
            }
        }
    }
}
