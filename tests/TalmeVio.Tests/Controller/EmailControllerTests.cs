/*
 * Checks how EmailController.PrepareHtmlBodyText fills an EWS EmailMessage. Text that is not MIME
 * becomes the whole HTML body. A multipart MIME text keeps its HTML part in the body and turns a
 * part that has no Content-Location into an attachment.
 */
using Microsoft.Exchange.WebServices.Data;
using TalmeVio.Controller.Scheduling;
using Xunit;

namespace TalmeVio.Tests.Controller
{
	public class EmailControllerTests
	{
		[Fact]
		public void NonMimeTextBecomesTheWholeHtmlBody()
		{
			var msg = new EmailMessage(new ExchangeService());

			EmailController.PrepareHtmlBodyText("<p>Report ready</p>", msg);

			Assert.Equal(BodyType.HTML, msg.Body.BodyType);
			Assert.Equal("<p>Report ready</p>", msg.Body.Text);
			Assert.Empty(msg.Attachments);
		}

		[Fact]
		public void AnAttachmentWithoutAContentLocationIsAttachedAndTheBodyKept()
		{
			var msg = new EmailMessage(new ExchangeService());
			// One HTML part and one base64 PDF part; the PDF part has a filename but no
			// Content-Location header.
			var body = "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/html\r\n\r\n<p>Report</p>\r\n" +
				"--b\r\nContent-Type: application/pdf\r\nContent-Disposition: attachment; filename=\"r.pdf\"\r\nContent-Transfer-Encoding: base64\r\n\r\nJVBERg==\r\n--b--\r\n";

			EmailController.PrepareHtmlBodyText(body, msg);

			Assert.Contains("<p>Report</p>", msg.Body.Text);
			Assert.Single(msg.Attachments);
		}
	}
}
