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
	}
}
