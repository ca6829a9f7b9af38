/*
 * Reads a published radio button list from XML and checks that group membership, position within a
 * group, the checked state and cell linking all come through.
 */
using System.Linq;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Xml.Serialization;
using Xunit;

namespace TalmeVio.Tests.Web
{
	public class WebRadioButtonCollectionTests
	{
		[Fact]
		public void PublishedRadioButtonsTakeTheirPositionWithinTheirOwnGroup()
		{
			// Two groups interleaved, as the Excel publisher writes them in sheet order.
			const string xml = "<radiobuttons>" +
				"<radiobutton><name>A</name><groupname>g1</groupname><checked>True</checked><outputtype>indexbase1</outputtype></radiobutton>" +
				"<radiobutton><name>B</name><groupname>g2</groupname><linkedcell>Sheet1!$A$1</linkedcell></radiobutton>" +
				"<radiobutton><name>C</name><groupname>g1</groupname></radiobutton>" +
				"</radiobuttons>";
			var buttons = new WebRadioButtonCollection();

			SerialisableObject.SetXml(buttons, xml);

			Assert.Equal(new[] { "A", "C" }, buttons.GetByGroup("g1").Select(b => b.Name));
			// GroupIndex counts within a button's own group, not the whole list: C is third
			// overall but second in g1, so it gets 1.
			Assert.Equal(new[] { 0, 1 }, buttons.GetByGroup("g1").Select(b => b.GroupIndex));
			Assert.Equal(0, buttons["B"].GroupIndex);
			Assert.True(buttons["A"].Checked);
			// Only B has a linkedcell element, so only B reads as linked.
			Assert.True(buttons["B"].IsLinkedToBook);
			Assert.False(buttons["C"].IsLinkedToBook);
		}
	}
}
