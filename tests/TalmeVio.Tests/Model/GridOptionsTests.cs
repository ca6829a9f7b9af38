/*
 * Copies a grid's options into a fresh grid through the XML that GetOptionsXml makes and
 * UpdateOptions reads. The test checks that title, cell merging, indent and writeback refresh type
 * carry over.
 */
using System.Xml;
using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class GridOptionsTests
	{
		[Fact]
		public void OptionsTakenFromOneGridSetAnother()
		{
			var source = new Grid { Title = "Sales", MergeRowCells = true, IndentSpaces = 3, WritebackRefreshType = Grid.WritebackRefreshTypes.Refresh };
			var doc = new XmlDocument();
			// The options element becomes the document root, so OuterXml holds only that element.
			doc.AppendChild(source.GetOptionsXml(doc));

			var target = new Grid();
			target.UpdateOptions(doc.OuterXml);

			Assert.Equal("Sales", target.Title);
			Assert.True(target.MergeRowCells);
			Assert.Equal(3, target.IndentSpaces);
			Assert.Equal(Grid.WritebackRefreshTypes.Refresh, target.WritebackRefreshType);
		}
	}
}
