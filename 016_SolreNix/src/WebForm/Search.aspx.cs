/*
 * Searches the repository and writes the matching files as an RSS 2.0 feed. Page_Load reads the
 * search text, the report type, the output format and the sheets flag from the query string. It
 * fetches every file when the search text is empty, and otherwise only files whose current-culture
 * name or description contains the text. It sorts the results newest first and passes them to one
 * of two writers. The "flip" writer declares extra namespaces and uses a fixed report type; the
 * standard writer carries the requested report type into each link. Both writers build the XML in
 * a StringWriter before writing it to the response.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;

using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Repository;

using File = TalmeVio.Web.Repository.File;

#endregion

namespace SolreNix.WebForm
{
    public partial class Search : Page 
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string search = Request.QueryString["searchtext"];
            string resultType = Request.QueryString["XL3ReportType"];
            string format = Request.QueryString["format"];
            // Only an exact "Y" sets the flag, so "y" or a missing value gives false; the flag is
            // passed only on the flip path.
            bool includeSheets = Request.QueryString["sheets"] == "Y";

            Repository repository = new Repository();

            List<File> files;

            if (String.IsNullOrEmpty(search))
            {
                // A predicate that always returns true makes the search return every repository
                // file.
                files = repository.SearchRepository(rep => true);
            }
            else
            {
                // string.Contains is ordinal and case-sensitive, so "sales" does not match "Sales
                // Summary".
                files = repository.SearchRepository(rep => 
                    rep.GetName(this.CurrentCulture).Contains(search) || rep.GetDescription(this.CurrentCulture).Contains(search));
            }

            // The parameters are swapped in the lambda, so the order is descending: a file
            // published later sorts before one published earlier.
            files.Sort((b, a) => a.DatePublished.CompareTo(b.DatePublished));

            // Any format other than "flip", including none, gets the standard feed.
            if (format == "flip")
            {
                GetFlipRss(files, includeSheets);
            }
            else
            {
                GetStandardRss(files, resultType);
            }
        }

        private void GetFlipRss(List<File> files, bool includeSheets)
        {
            using (StringWriter sw = new StringWriter())
            {
                using (XmlTextWriter writer = new XmlTextWriter(sw))
                {
                    writer.WriteStartElement("rss");
                    writer.WriteAttributeString("version", "2.0");
                    // These attributes declare the content, dc, media, atom and georss prefixes on
                    // the root element for use by the items below.
                    writer.WriteAttributeString("xmlns", "content", null, "http://purl.org/rss/1.0/modules/content/");
                    writer.WriteAttributeString("xmlns", "dc", null, "http://purl.org/dc/elements/1.1/");
                    writer.WriteAttributeString("xmlns", "media", null, "http://search.yahoo.com/mrss/");
                    writer.WriteAttributeString("xmlns", "atom", null, "http://www.w3.org/2005/Atom");
                    writer.WriteAttributeString("xmlns", "georss", null, "http://www.georss.org/georss");
                    writer.WriteStartElement("channel");
                    writer.WriteElementString("title", "SolreNix");
                    writer.WriteElementString("link", ApplicationUrl);
                    // The request's host name is put in front, so the description names the server
                    // the feed came from.
                    writer.WriteElementString("description", Request.Url.Host + " SolreNix Repository");

                    // A null or empty list still yields a valid channel with no items.
                    if (files != null && files.Count > 0)
                    {
                        foreach (File file in files)
                        {
                            writer.WriteStartElement("item");
                            writer.WriteElementString("title", file.GetName(this.CurrentCulture));
                            writer.WriteElementString("description", file.GetDescription(this.CurrentCulture));
                            // The path is URL-encoded, and every flip link asks for the htmlfixed
                            // report type, whatever type was requested.
                            writer.WriteElementString("link", ApplicationUrl + "/WebForm/ShowReport.aspx?rep=" + HttpUtility.UrlEncode(file.Path) +
                                "&XL3ReportType=htmlfixed");
                            // The "r" format gives the RFC 1123 form after conversion to UTC,
                            // which is the date form RSS pubDate uses.
                            writer.WriteElementString("pubDate", file.DatePublished.ToUniversalTime().ToString("r"));
                            writer.WriteElementString("dc:creator", file.PublishedBy);

                            writer.WriteStartElement("media:content");
                            // The image URL swaps ".xml" for ".png" in the path, e.g.
                            // "reports/q1.xml" becomes "reports/q1.png"; Replace changes every
                            // occurrence in the string.
                            writer.WriteAttributeString("url", ApplicationUrl + "/Repository/" + file.Path.Replace(".xml", ".png"));
                            writer.WriteAttributeString("type", "image/png");
                            writer.WriteAttributeString("medium", "image");
                            // This closes media:content; the next end closes the item.
                            writer.WriteEndElement();
                            
                            writer.WriteEndElement();
                        }
                    }

                    // These two ends close channel and then rss, in that order.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // Reading sw happens after the writer's using block has disposed it, so all
                // buffered XML is flushed into the string.
                this.Response.Write(sw.ToString());
            }
        }

        private void GetStandardRss(List<File> files, string resultType)
        {
            using (StringWriter sw = new StringWriter())
            {
                using (XmlTextWriter writer = new XmlTextWriter(sw))
                {
                    writer.WriteStartElement("rss");
                    writer.WriteAttributeString("version", "2.0");
                    writer.WriteAttributeString("xmlns", "media", null, "http://search.yahoo.com/mrss/");

                    writer.WriteStartElement("channel");
                    writer.WriteElementString("title", "SolreNix");
                    writer.WriteElementString("link", ApplicationUrl);
                    writer.WriteElementString("description", "SolreNix Repository");

                    if (files != null && files.Count > 0)
                    {
                        foreach (File file in files)
                        {
                                writer.WriteStartElement("item");
                                writer.WriteElementString("title", file.GetName(this.CurrentCulture));
                                writer.WriteElementString("description", file.GetDescription(this.CurrentCulture));
                                // The report type is added to the link only when one was
                                // requested; otherwise the link carries just the encoded path.
                                writer.WriteElementString("link", ApplicationUrl + "/WebForm/ShowReport.aspx?rep=" + HttpUtility.UrlEncode(file.Path) +
                                    (!String.IsNullOrEmpty(resultType) ? "&XL3ReportType=" + resultType : ""));
                                writer.WriteElementString("pubDate", file.DatePublished.ToUniversalTime().ToString("r"));
                                writer.WriteElementString("author", file.PublishedBy);
                                // This passes the same namespace URI the root declared for media,
                                // so the writer reuses that prefix and declares nothing new.
                                writer.WriteStartElement("media", "thumbnail", "http://search.yahoo.com/mrss/");
                                writer.WriteAttributeString("url", ApplicationUrl + "/Repository/" + file.Path.Replace(".xml", ".png"));
                                writer.WriteEndElement();
                                writer.WriteEndElement();
                        }

                    }

                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // The content type is set before the body is written.
                this.Response.ContentType = "text/xml";
                this.Response.Write(sw.ToString());
            }
        }
    }
}
