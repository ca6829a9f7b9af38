/*
 * Serves one auxiliary file, such as an image, script or stylesheet, that belongs to a workbook
 * already held in OpenWorkbooks. The workbook and file are identified by the guid and file query
 * values. The content type is set from the file extension. The bytes come from the workbook's
 * generated stylesheet when workbook.css is requested and embedded styles are on, and otherwise
 * from its SupportFiles table.
 */
using System;
using System.IO;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.WebForm
{
	public class SupportFile : Page
    {
		protected void Page_Load(object sender, EventArgs e)
        {
            // A missing or malformed guid makes the Guid constructor throw, so the request fails
            // before any lookup.
            Guid guid = new Guid(Request.QueryString["guid"]);
			string file = Request.QueryString["file"];

            string contentType = GetContentType(file);
            // Unknown extensions leave the response's default content type in place.
            if (contentType != null) {
                Response.ContentType = contentType;
            }

            MvcWorkbook rep;	

            if (!OpenWorkbooks.TryGetValue (guid, out rep))
                throw new Exception("Could not find the workbook for SupportFile.");

            byte[] workbookSupportFile;
            if (rep?.Book!=null && rep.Book.UseEmbeddedStyles && file != null && file.ToLower() == "workbook.css") {
                // If the GemBox styles have been explicitly requested, write them into the workbook as a support file
                workbookSupportFile = rep.Book.GetGemboxStyleSheet();

            } else if (!rep.Book.SupportFiles.TryGetValue(file, out workbookSupportFile))
                throw new Exception("Could not find the SupportFile '" + file + "'");


            Response.BinaryWrite(workbookSupportFile);
		}

        /// <summary>
        /// Return the content-type (aka MIME type) for the given filename.
        /// </summary>
        private string GetContentType(string file)
        {
            // Matching ignores case, so 'Logo.PNG' maps to image/png.
            switch (System.IO.Path.GetExtension(file).ToLowerInvariant()) {
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".htm":
                case ".html":
                    return "text/html";
                case ".js": return "text/javascript";
                case ".css": return "text/css";
                case ".xml": return "text/xml";
                default: return null;
            }
        }
    }
}
