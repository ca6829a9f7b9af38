using System;
using System.Web;

namespace TalmeVio.Web
{
	public static class Response
	{
        /// <summary>
        /// A leading dot is added when missing, so ("report", "xlsx") becomes "report.xlsx".
        /// fileExtension must not be null.
        /// </summary>
        public static void WriteAttachment(this HttpResponse response, String contentType, String fileName, String fileExtension, byte[] file)
        {
            if (!fileExtension.StartsWith("."))
                fileExtension = "." + fileExtension;

            response.WriteAttachment(contentType, fileName + fileExtension, file);
        }

		/// <summary>
		/// Writes a file to the Response stream as an attachment,
		/// i.e. save to disk vs write to browser.
		/// </summary>
		/// <param name="contentType">The content type of the file.</param>
		/// <param name="fullFileName">The file name including its extension.</param>
		/// <param name="file">The file content to write.</param>
		public static void WriteAttachment(this HttpResponse response, string contentType, string fullFileName, byte[] file)
		{
			// Clears anything already written so the response carries only the file.
			response.ClearContent();
			response.ClearHeaders();
			response.Buffer = true;

			response.ContentType = contentType;
			response.AddHeader("Content-Length", file.Length.ToString());

            // Stripping CR and LF keeps the name from breaking out of the header line.
            fullFileName = fullFileName.RemoveCrLf();
			// Plain filename for simple clients, plus a UTF-8 percent-encoded form for names with
			// non-ASCII characters.
			response.AddHeader("Content-Disposition", "attachment; filename=\"" + fullFileName + "\"; filename*=UTF-8''" + System.Uri.EscapeDataString(fullFileName));
			response.AddHeader("Cache-Control", "must-revalidate");

			response.BinaryWrite(file);
			response.Flush();
			// Ends the request here, so code after this call does not run normally.
			response.End();
		}
	}
}
