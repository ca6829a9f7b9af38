/*
 * Parses recipient text split by semicolons, commas and line breaks. It checks that the list
 * prints sorted with ";" and a newline between entries, and that the printed text parses back to
 * the same addresses.
 */
using System.Linq;
using TalmeVio.Model.Scheduling;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class EmailRecipientsTests
	{
		[Fact]
		public void AScheduleReadsItsRecipientsFromTheTextBoxAndShowsThemSortedOnePerLine()
		{
			var recipients = new EmailAddressCollection();
			recipients.AddRange(EmailAddressCollection.GetRecipients("carol@example.com;Alice@example.com,\r\nbob@example.com\r\n"));

			// The expected line breaks are changed to the platform newline so the comparison holds
			// on any system.
			Assert.Equal("Alice@example.com;\r\nbob@example.com;\r\ncarol@example.com".Replace("\r\n", System.Environment.NewLine), recipients.ToString());
			Assert.Equal(new[] { "Alice@example.com", "bob@example.com", "carol@example.com" },
				EmailAddressCollection.GetRecipients(recipients.ToString()).Select(r => r.Email.Address));
		}
	}
}
