/*
 * Round-trips an axis object through XML. A minimal subclass writes one element carrying the
 * shared axis attributes and reads them back one attribute at a time; the test then checks each
 * value and the saved form of Enabled.
 */
using System.IO;
using System.Xml;
using TalmeVio.Model.Charting;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class AxisObjectTemplateTests
	{
		// The smallest axis object: one element carrying the shared axis attributes.
		private class AxisObject : AxisObjectTemplate
		{
			public override void WriteXml(XmlWriter writer)
			{
				writer.WriteStartElement("axisobject");
				WriteAxisObjectAttributes(writer);
				writer.WriteEndElement();
			}

			public override void ReadXml(XmlReader reader)
			{
				// Walks every attribute of the current element and hands each one to
				// ReadAxisObjectAttributes in turn.
				while (reader.MoveToNextAttribute())
					ReadAxisObjectAttributes(reader);
			}
		}

		[Fact]
		public void AttributesSurviveSaveAndLoad()
		{
			var saved = new AxisObject { Enabled = true, IntervalType = DateTimeIntervalType.Minutes, IntervalOffset = 2.5, IntervalOffsetType = DateTimeIntervalType.Days };
			var sw = new StringWriter();
			using (var writer = XmlWriter.Create(sw))
				saved.WriteXml(writer);

			var loaded = new AxisObject();
			using (var reader = XmlReader.Create(new StringReader(sw.ToString())))
			{
				// Moves onto the axisobject element so that its attributes can be reached.
				reader.MoveToContent();
				loaded.ReadXml(reader);
			}

			// Enabled is saved as "1".
			Assert.Contains("enabled=\"1\"", sw.ToString());
			Assert.True(loaded.Enabled);
			// Interval was never set, and it loads back as NaN.
			Assert.True(double.IsNaN(loaded.Interval));
			Assert.Equal(DateTimeIntervalType.Minutes, loaded.IntervalType);
			Assert.Equal(2.5, loaded.IntervalOffset);
			Assert.Equal(DateTimeIntervalType.Days, loaded.IntervalOffsetType);
		}
	}
}
